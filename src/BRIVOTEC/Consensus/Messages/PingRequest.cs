/*
 * Internal network message with no fields of its own besides its fixed TypeID constant of 19.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Consensus.Messages;

internal class PingRequest : Message
{
    public const ushort TypeID = 19;

    public PingRequest()
    { }
}
