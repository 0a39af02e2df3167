/*
 * Declares an internal cycle contract over member NetworkAddresses and Candidates. It offers a
 * membership test for an address and a lookup of one Candidate from the caller's own address and a
 * position.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Abstract
{
    internal interface ICycle
    {
        BRIVOTEC.Consensus.Data.Candidate[] Candidates { get; }
        BRIVOTEC.Consensus.Data.CycleIdentifier ID { get; }
        int Length { get; }
        BRIVOTEC.Network.NetworkAddress[] Members { get; }

        bool Contains(BRIVOTEC.Network.NetworkAddress address);
        BRIVOTEC.Consensus.Data.Candidate GetCandidate(BRIVOTEC.Network.NetworkAddress self, int position);
    }
}
