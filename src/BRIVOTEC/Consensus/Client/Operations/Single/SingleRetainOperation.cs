/*
 * Carries a RETAIN action for a single stream key to the key's master. When the base class reports
 * the key as mastered, a RetentionRequest naming only this key is serialized and sent to the first
 * member of the master list. The matching RETAIN response is deserialized and traced, and it ends
 * the operation with success. Both steps run as fire-and-forget async methods that report
 * exceptions through SetFailed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Network;
using MessageKind = BRIVOTEC.Network.MessageKind;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using DRATAVEL.Data;
using DRATAVEL.Serialization;
using Serialization.S4450;

namespace BRIVOTEC.Consensus.Client.Operations.Single;

public class SingleRetainOperation : MasteredOperation
    {
    public RetentionAction Action { get; }

    public override string OperationName => "SINGLE-RETAIN";

    public List<RetentionParameters> Parameters { get; }

    private IS4450Serializer Serializer => SELRARIASerializer.Instance;

    public SingleRetainOperation(ConsensusKey key, RetentionAction action, List<RetentionParameters> parameters) : base(key)
        {
        Action = action;
        Parameters = parameters;
        }

    protected override void OnEnterMastered()
        {
        SendRetainRequest();
        }

    /// <summary>
    /// Only RETAIN responses are handled here; all other messages go to the base class.
    /// </summary>
    protected override void OnTransact(Message message)
        {
        if (message is RelayMessage relay
            && relay.IsResponse
            && relay.Type.Kind == MessageKind.RETAIN)
            {
            ReceiveRetainResponse(relay);
            }
        else
            base.OnTransact(message);
        }

    /// <summary>
    /// Serializes into a memory buffer first, then sends the message and copies the buffer into its
    /// body, so a serialization error fails the operation before anything is sent.
    /// </summary>
    private async void SendRetainRequest()
        {
        MemoryStream? buffer = null;
        RelayMessage message;

        try
            {
            RetentionRequest req = new();

            req.Action = Action;
            req.Affected = new StreamKeySet().WithStreamKey(Key.Bytes);
            req.Parameters = Parameters;

            message = new RelayMessage((RelayStream)null!);

            message.Sender = Context.Address;
            // The request goes only to the first member of the master list.
            message.Recipient = Master.List.Members.First();
            message.Timestamp = UniqueTimeSource.GetUniqueTime();
            message.Type = new(MessageKind.RETAIN);

            buffer = new MemoryStream();
            Serializer.SerializeToStream(buffer, req);
            buffer.Position = 0;

            Send(message);

            await buffer.CopyToAsync(message.Body);
            await message.Body.FlushAsync();
            }
        catch (Exception x)
            {
            SetFailed(x);
            }
        finally
            {
            buffer?.Dispose();
            }
        }


    /// <summary>
    /// The response content is traced but not stored; any reply that deserializes marks success.
    /// </summary>
    private async void ReceiveRetainResponse(RelayMessage relay)
        {
        MemoryStream? buffer = null;

        try
            {
            buffer = new MemoryStream();
            await relay.Body.CopyToAsync(buffer);
            buffer.Position = 0;

            RetentionResponse resp = Serializer.DeserializeFromStream<RetentionResponse>(buffer);

            Trace(true, LogSeverity.restraint, "R5243-13: TODO: process RETAIN response:", resp.ToDebugString());

            SetState(new Succeeded());
            }
        catch (Exception x)
            {
            SetFailed(x);
            }
        finally
            {
            buffer?.Dispose();
            }
        }
    }
