using System;
using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages.Abstract;

namespace BRIVOTEC.Consensus.Messages;

/// <summary>
/// Consensus message that carries a node's status: intent, routing vector, last RTS time,
/// certificates, a SOCMID byte array and the sender's contingent node state.
/// </summary>
public class StatusMessage : ConsensusMessage
{
    public const ushort TypeID = 81;

    public StatusIntent Intent;
    public RoutingVector Routing;
    public DateTime LastRTS;
    public CubeNetCertificate[] Certificates;
    public byte[] SOCMID;
    public ContingentNodeState SenderNodeState;

    public StatusMessage() :  base ()
    { }

    public override string ToString()
    {
        // Q marks a request and R anything else. Sender and Recipient must be non-null here, since
        // both are dereferenced without a null check.
        return GetType().Name + "(" + (IsRequest ? "Q" : "R") + "," + Sender.NetworkName + "," + Recipient.NetworkName + "," + Intent.ToString() + ")";
    }
}
