/*
 * Internal consensus message carrying lost keys, a last timestamp, one certificate and the
 * sender's routing vector.
 */
using System;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Consensus.Messages.Abstract;

namespace BRIVOTEC.Consensus.Messages;

internal class SynchronizeMessage : ConsensusMessage
{
    public const ushort TypeID = 17;

    public ConsensusKey[] Lost;
    public DateTime Last;
    public CubeNetCertificate Certificate;
    public RoutingVector Routing;

    public SynchronizeMessage() : base()
    { }

    public override string ToString()
    {
        // When Lost is null the ?. yields null, and the count prints as empty text. Sender and
        // Recipient must be non-null.
        return GetType().Name + "(" + Sender.NetworkName + "," + Recipient.NetworkName + ", " + Lost?.Length.ToString() + ")";
    }
}
