/*
 * Bundles a redundancy count, a set of required nodes and an availability predicate over
 * addresses.
 */
using BRIVOTEC.Network;
using System;
using System.Collections.Generic;

namespace BRIVOTEC.Consensus.Data
{
    class CycleParameters
    {
        public int Redundancy;
        public IEnumerable<NetworkAddress> RequiredNodes;
        public Func<NetworkAddress,bool> IsAvailable;
    }
}
