/*
 * State base class that carries the master list it was built with.
 */
namespace BRIVOTEC.Consensus.Data
{
    internal abstract class ConsensusStateCompleted : CongregationState
    {
        public MasterList ML { get; }

        public ConsensusStateCompleted(MasterList ml)
        {
            ML = ml;
        }
    }//class ConsensusStateCompleted
}
