/*
 * Network service on an adapter whose MI source, returned by AcquireSource, is always the
 * MIManager singleton; all other behavior comes from MIFNetworkServiceBase.
 */
using BRIVOTEC.MIF.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical;
using MIF;

namespace BRIVOTEC.MIF
{
    public class MIFNetworkService : MIFNetworkServiceBase
    {
        public MIFNetworkService(INetworkAdapter adapter) : base(adapter) { }

        protected override IMISource? AcquireSource()
        {
            return MIManager.Instance;
        }
    }
}
