/*
 * Public consensus exception carrying only a message.
 */
using BRIVOTEC.Consensus.Abstract;

namespace BRIVOTEC.Consensus.Exceptions;

public class UnreachableException : ConsensusException
{
    public UnreachableException(string message) : base(message)
    { }
}
