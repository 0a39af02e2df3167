/*
 * Declares synchronization data made of a last timestamp and the consensus keys reported lost.
 */
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Network.Logical.Data;
using System;

namespace BRIVOTEC.Consensus.Data
{
    public class SynchronizationData
    {
        public DateTime LastTimestamp;
        public ConsensusKey[] LostConsensusKeys;
    }
}
