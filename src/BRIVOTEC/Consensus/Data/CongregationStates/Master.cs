/*
 * Declares a state that holds a given MasterList through its base class.
 */
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Data.CongregationStates
{
    class Master : ConsensusStateWithMasterList
    {
        public Master(MasterList ml) : base(ml)
        { }
    }
}
