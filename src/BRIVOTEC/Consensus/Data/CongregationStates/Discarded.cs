/*
 * Declares a completed state built from the master list that a MasterMessage carries.
 */
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Network;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Data.CongregationStates
{
    class Discarded : ConsensusStateCompleted
    {
        public Discarded(MasterMessage master) : base(master.List)
        { }
    }
}
