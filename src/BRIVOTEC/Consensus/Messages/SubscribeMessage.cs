using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Messages.Abstract;

namespace BRIVOTEC.Consensus.Messages;

/// <summary>
/// Keyed message whose Enable flag turns a subscription on or off.
/// </summary>
public class SubscribeMessage : KeyMessage
{
    public const ushort TypeID = 48;

    public bool Enable;

    public SubscribeMessage()
    { }
}
