/*
 * Declares a routing table keyed by NetworkAddress. Callers can read its addresses, its routes and
 * their count, store or fetch a RoutingVector for an address, and list the Candidates for a
 * ConsensusKey.
 */
using System.Collections.Generic;

using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Abstract
{
    public interface IContingentRoutingTable
    {
        IEnumerable<NetworkAddress> Addresses { get; }

        IEnumerable<RoutingRecord> AllRoutes { get; }

        int NumberOfRoutes { get; }

        bool UpdateRoute(NetworkAddress address, RoutingVector route);

        IEnumerable<Candidate> GetCandidates(ConsensusKey key);

        RoutingVector GetRoute(NetworkAddress address);
    }
}
