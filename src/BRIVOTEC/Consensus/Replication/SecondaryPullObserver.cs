/*
 * Pull replication observer for a secondary node that always pulls from the first member of the
 * master list, the same address the base class exposes as MasterAddress.
 */
using System.Linq;
using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Abstract;

namespace BRIVOTEC.Consensus.Replication
{
    internal class SecondaryPullObserver : PullReplicationObserver
    {
        protected override NetworkAddress Destination =>
            Context.MasterList.Members.First();
        protected override string KindName => "SecondaryPull";
        
        public SecondaryPullObserver(IReplicationContext context)
            : base(context) { }

        public override string ToString() => $"S-PULL({Key.To7String()})";
    }
}
