/*
 * Asks the contingent nodes, or only Destination when it is set, for their status and collects the
 * answers. On the first transact from Initial it records the target nodes as pending and sends
 * each one a serialized StatusRequest carrying Actions; each relay response is then decoded on a
 * worker task. A StatusResponse is added to Responses, while an error indication or an unknown
 * payload is only logged. Every answering node is removed from Pending either way, and the
 * operation succeeds when none remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;
using DRATAVEL.Data;
using DRATAVEL.Serialization;
using Serialization.S4450;

namespace BRIVOTEC.Consensus.Client.Operations;

    public class StatusOperation : Operation
    {
    public List<string>? Actions { get; set; }

    public override string OperationName => "STATUS";

    /// <summary>
    /// Nodes still expected to reply; set on the first transact and shared with the response tasks
    /// under _syncroot.
    /// </summary>
    protected HashSet<NetworkAddress> Pending { get; private set; }

    public List<StatusResponse> Responses { get; }

    public NetworkAddress? Destination{ get; set; }

    public StatusOperation()
        {
        Responses = new List<StatusResponse>();
        }

    protected override void OnTransactBefore()
        {
        if (State is Operation.Initial)
            {
            SetState(new StatusWait());

            if (Destination is not null)
                Pending = new HashSet<NetworkAddress>(new NetworkAddress[] { Destination });
            else
                Pending = new HashSet<NetworkAddress>(Context.ContingentNodes);

            // With no target nodes the operation fails, and the loop below sends nothing.
            if (!Pending.Any())
                SetFailed(new ApplicationException("E5243-02: no contingent nodes to inquire."));

            foreach (NetworkAddress lna in Pending)
                {
                SendStatusRequest(lna);
                }
            }
        }

    /// <summary>
    /// Only relay responses are processed; everything else is dropped without reaching the base
    /// class.
    /// </summary>
    protected override void OnTransact(BRIVOTEC.Network.Message message)
        {
        if (message.IsResponse)
            {
            if (message is RelayMessage relay)
                {
                // Decoding runs on a separate task, so responses may finish out of order, and
                // Responses follows completion order.
                Task.Factory.StartNew(() => ReceiveStatusResponse(relay));
                }
            }
        }

    protected static MessageType MT = new MessageType(MessageKind.ClientStatus);
    private static IS4450Serializer Serializer = new SELRARIASerializer();

    private async void SendStatusRequest(NetworkAddress node)
        {
        RelayMessage rmessage;
        StatusRequest? request;

        rmessage = new RelayMessage(null!)
            {
            Recipient = node,
            Type = MT
            };

        request = new StatusRequest() { Actions = Actions };

        Serializer.SerializeToStream(rmessage.Body, request);

        Send(rmessage);

        await rmessage.Body.FlushAsync();
        }

    /// <summary>
    /// A failed decode or an error reply is logged as a warning, yet the sender still counts as
    /// answered, so Succeeded can be reached with fewer Responses than nodes.
    /// </summary>
    private async void ReceiveStatusResponse(RelayMessage response)
        {
        object? o = null;
        Exception? x = null;
        StatusResponse? status;
        ErrorIndication? error;
        bool complete = false;

        try
            {
            MemoryStream buffer = new MemoryStream();
            await response.Body.CopyToAsync(buffer);
            buffer.Position = 0;

            o = Serializer.DeserializeFromStream<object>(buffer);
            
            if ((status = o as StatusResponse) is not null)
                {
                lock (_syncroot)
                    {
                    Responses.Add(status);
                    }
                }
            else if ((error = o as ErrorIndication) is not null)
                {
                throw new ApplicationException($"E4762-21: CUBE operation STATUS host error: {error.ErrorMessage}");
                }
            else
                throw new ApplicationException($"E4763-22: CUBE operation STATUS host response [{o}] was not supported.");
            }
        catch (Exception e)
            {
            x = e;
            }
        finally
            {
            if (x is not null)
                Warning(true, $"W4763-20: CUBE operation STATUS receive error:", x);
            else
                Trace(ShowIO, $"M4762-19: CUBE operation STATUS ----> [{o}]", o.ToDebugString());
            }
        lock (_syncroot)
            {
            // Only a sender that is still pending is removed, so a repeated reply from it cannot
            // complete the operation a second time.
            if (Pending.Remove(response.Sender))
                {
                if (Pending.Count() == 0)
                    complete = true;
                }
            }

        if (complete)
            SetState(new Succeeded());
        }


    /// <summary>
    /// Marker state while status replies are awaited.
    /// </summary>
    private sealed class StatusWait : StateBase
        {
        public StatusWait()
            {
            }
        }
    }
