/*
 * Keyed message carrying a master list and a disposition, with the last-modified time and routing
 * vectors filled by MessageFactory.CreateMaster.
 */
using System;
using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages.Abstract;

namespace BRIVOTEC.Consensus.Messages;

public class MasterMessage : KeyMessage
{
    public const ushort TypeID = 5;

    public MasterDisposition Disposition;
    public MasterList List;
    public DateTime LastModified;
    public RoutingVector[] Routing;

    public MasterMessage()
    { }

    public override string ToString()
    {
        // Null sender or recipient print as empty text instead of throwing.
        return GetType().Name + "(" + Sender?.ToString() + "," + Recipient?.ToString() + "," + Disposition.ToString() + ")";
    }
}
