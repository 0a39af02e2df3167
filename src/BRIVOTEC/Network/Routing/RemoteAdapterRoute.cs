using BRIVOTEC.Network.Abstract;

namespace BRIVOTEC.Network.Routing
{
    /// <summary>
    /// A cached record of a remote adapter in the provider-to-subscriber routing table.
    /// The table tracks adapters we can see on our network edge and also beyond.
    /// </summary>
    internal class RemoteAdapterRoute : ILogicalRoute
    {
        /// <summary>
        /// Metric is kept as given; nothing here adjusts or checks it.
        /// </summary>
        public NetworkAddress AdapterAddress { get; }
        public int Metric { get; }

        public RemoteAdapterRoute(NetworkAddress remoteaddress, int metric) {
            Metric = metric;
            AdapterAddress = remoteaddress;
        }

        public override string ToString() => GetType().Name + "(" + AdapterAddress + ")";
    }
}
