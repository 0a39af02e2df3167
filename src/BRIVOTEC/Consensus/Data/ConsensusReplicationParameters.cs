/*
 * Plain field holder for a replication request on one consensus key.
 */
namespace BRIVOTEC.Consensus.Data
{
    public class ConsensusReplicationParameters
    {
        public int Action;
        public byte[] ConsensusKey;
        public DateTime RTSAfter;
        public DateTime RTSBefore;
        public int NumberOfRecords;
        public int RID;
    }//class ConsensusReplicationParameters
}
