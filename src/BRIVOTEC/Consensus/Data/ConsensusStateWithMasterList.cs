/*
 * Adds a mutable synchronized flag to a completed state and appends the master list sequence to
 * the type name. A subclass X with sequence 42 prints "X(42)".
 */
namespace BRIVOTEC.Consensus.Data
{
    internal abstract class ConsensusStateWithMasterList : ConsensusStateCompleted, IConsensusStateWithMasterList
    {
        public bool IsSynchronized { get; set; }

        public ConsensusStateWithMasterList(MasterList ml) : base(ml)
        {
        }
        public override string ToString()
        {
            return base.ToString() + "(" + ML.Sequence.ToString() + ")";
        }
    }//ConsensusStateWithMasterList
}
