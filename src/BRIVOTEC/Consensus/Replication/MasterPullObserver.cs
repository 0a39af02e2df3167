/*
 * Pull-replication observer whose destination is the first member of the previous master list. The
 * destination is resolved lazily on the first read of Destination. Construction never touches the
 * master list, so a missing previous list shows up only then, as an InvalidOperationException.
 */
using System;
using System.Linq;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Replication
{
    class MasterPullObserver : PullReplicationObserver
    {
        private readonly Lazy<NetworkAddress> _destination;

        public MasterPullObserver(IReplicationContext context) : base(context)
        {
            _destination = new Lazy<NetworkAddress>(ValidateDestination);
        }

        public override string ToString()
        {
            return $"M-PULL({Key.To7String()})";
        }

        private NetworkAddress ValidateDestination()
        {
            NetworkAddress rval;
            // Previous is read from the context's master list at resolution time, and the first
            // entry of Members is taken as the address to pull from.
            var ml_prev = Context.MasterList.Previous;

            if (null != ml_prev)
                rval = ml_prev.Members.First();
            else
                throw new InvalidOperationException(
                    "E5211-09: no previous master-list.");

            return rval;
        }

        protected override NetworkAddress Destination => _destination.Value;

        protected override string KindName => "MasterPull";
    }
}
