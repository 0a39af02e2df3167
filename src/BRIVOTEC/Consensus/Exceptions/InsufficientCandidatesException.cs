/*
 * Consensus exception with a message. CreateCongregate throws it when its cycle walk returns to
 * the node itself.
 */
using BRIVOTEC.Consensus.Abstract;

namespace BRIVOTEC.Consensus.Exceptions;

internal class InsufficientCandidatesException : ConsensusException
{
    public InsufficientCandidatesException(string message) : base(message)
    {
    }
}
