/*
 * Consensus exception carrying only a message, for an address outside the cycle.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Exceptions;

internal class AddressNotInCycleException : ConsensusException
{
    public AddressNotInCycleException(string message) : base(message)
    {
    }
}
