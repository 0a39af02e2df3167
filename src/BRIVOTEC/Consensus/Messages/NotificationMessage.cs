/*
 * Network message with fixed TypeID 49 that carries only a consensus key.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Messages;

public class NotificationMessage : Message
{
    public const ushort TypeID = 49;

    public ConsensusKey Key;

    public NotificationMessage()
    { }
}
