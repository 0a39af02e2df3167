/*
 * Declares a state that wraps the Master state about to be adopted. Its ML reads through to that
 * Master's list, which lets it serve as a state with a master list.
 */
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Network;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Data.CongregationStates
{
    class SynchronizeMaster : CongregationState, IConsensusStateWithMasterList
    {
        public Master MasterToBe { get; }
        public MasterList ML => MasterToBe.ML;

        public SynchronizeMaster(Master mastertobe)
		{
			MasterToBe = mastertobe;
		}
	}
}
