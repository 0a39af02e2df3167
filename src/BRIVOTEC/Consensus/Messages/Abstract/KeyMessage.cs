/*
 * Abstract consensus message that adds the ConsensusKey the message refers to.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Messages.Abstract;

public abstract class KeyMessage : ConsensusMessage
{
    public ConsensusKey Key { get; set; }

    protected KeyMessage()
    { }
}
