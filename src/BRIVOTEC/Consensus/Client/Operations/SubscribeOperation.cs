/*
 * Subscribes and unsubscribes a batch of stream keys by running one SingleSubscribeOperation per
 * key. On the first transact from Initial it queues one child with Enable true for each key in
 * KeysToAdd, then one with Enable false for each key in KeysToRemove, and flushes them all
 * together.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Client.Operations.Single;
using BRIVOTEC.Consensus.Factory;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Client.Operations;

public class SubscribeOperation : MultiMasteredOperation<SingleSubscribeOperation>
    {
    public StreamKeySet? KeysToAdd { get; set; }
    public StreamKeySet? KeysToRemove { get; set; }

    public override string OperationName => "SUBSCRIBE";

    public SubscribeOperation()
        {
        }

    protected override void OnTransactBefore()
        {
        if (State is Operation.Initial)
            {
            IEnumerable<byte[]>? keys = KeysToAdd?.StreamKeys;

            if (keys is not null)
                {
                AddPending(keys.Select(k => CreateOperation(k, true)).ToList());
                }

            keys = KeysToRemove?.StreamKeys;

            if (keys is not null)
                {
                AddPending(keys.Select(k => CreateOperation(k, false)).ToList());
                }

            FlushPending();
            }
        }

    /// <summary>
    /// Each child inherits this operation's Security and Ticket; a key listed in both sets yields
    /// two children, the enabling one queued first.
    /// </summary>
    private SingleSubscribeOperation CreateOperation(byte[] key, bool enable)
        {
        return new SingleSubscribeOperation(ConsensusKeyFactory.FromBytes(key))
            {
            Security = Security,
            Ticket = Ticket,
            Enable = enable
            };
        }
    }
