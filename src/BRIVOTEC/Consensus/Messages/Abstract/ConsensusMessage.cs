/*
 * Abstract base for consensus messages; it adds nothing to ContingentMessage.
 */
namespace BRIVOTEC.Consensus.Messages.Abstract;

public abstract class ConsensusMessage : ContingentMessage
{
    protected ConsensusMessage() : base()
    { }
}
