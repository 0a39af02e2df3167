/*
 * Keyed message used for both a query and its response.
 */
using System.Collections.Generic;
using DRATAVEL.Data;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Network.Physical.Serialization;

namespace BRIVOTEC.Consensus.Messages;

public class QueryMessage : KeyMessage
{
    public const ushort TypeID = 33;

    public QueryParameters Parameters;
    /// <summary>
    /// Null in a response when there are no attachments, and left unset in requests built by
    /// CreateQuery.
    /// </summary>
    public List<AttachResult> Attachments;

    public QueryMessage()
    { }
}
