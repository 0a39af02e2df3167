/*
 * Carries a replication outcome as public fields: a status code, consensus key bytes, a record
 * count and RID.
 */
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Network;
using Common;

namespace BRIVOTEC.Consensus.Data
{
    public class ConsensusReplicationResult
    {
        public int Status;
        public byte[] ConsensusKey;
        public int NumberOfRecords;
        public int RID;
    }
}
