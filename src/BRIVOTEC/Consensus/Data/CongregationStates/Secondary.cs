/*
 * Declares a state that holds a MasterMessage's master list, together with that message's
 * LastModified time, copied at construction.
 */
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Network;
using System;

namespace BRIVOTEC.Consensus.Data.CongregationStates
{
    class Secondary : ConsensusStateWithMasterList
    {
        public DateTime LastModified { get; }

        public Secondary(MasterMessage master) : base(master.List)
        {
            LastModified = master.LastModified;
        }
    }
}
