/*
 * Turns a subscription for one stream key on or off at the key's master. Once mastered, it sends a
 * SubscribeMessage carrying Enable to the first master member, and the first SubscribeMessage
 * received marks success whatever it contains; other messages go to the base class.
 */
using System.Linq;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Client.Operations.Single;

public class SingleSubscribeOperation : MasteredOperation
    {
    public bool Enable { get; set; }

    public override string OperationName => "SINGLE-SUBSCRIBE";

    public SingleSubscribeOperation(ConsensusKey key) : base(key)
        {
        // Subscribing is the default; SubscribeOperation sets this to false for removals.
        Enable = true;
        }

    protected override void OnEnterMastered()
        {
        SubscribeMessage request = new();
        request.Recipient = Master.List.Members.First();
        request.Enable = Enable;
        request.Key = Key;

        Send(request);
        }

    protected override void OnTransact(Message message)
        {
        if (message is SubscribeMessage sub)
            {
            // Mark as succeeded as soon as we get a subscribe response

            SetState(new Succeeded());
            }
        else
            {
            base.OnTransact(message);
            }
        }
    }
