/*
 * Route to a node served on this machine through a given adapter, always at metric 0, which lets
 * the node itself decide whether it wants a message relayed.
 */
using Common;
using System;

using BRIVOTEC.Network.Abstract;

namespace BRIVOTEC.Network.Logical
{
    internal class LocalNodeRoute
        : ILocalRoute, ILogicalRouteOptions
    {
        protected INetworkAdapter Adapter
        {
            get;
        }

        public NetworkAddress AdapterAddress => Adapter.LocalAddress;
        /// <summary>
        /// A stored metric-0 route makes LogicalRouteCollection refuse later routes whenever it is
        /// the first route in key order.
        /// </summary>
        public int Metric => 0;
        public INetworkNode Node
        {
            get;
        }
        public LocalNodeRoute(INetworkAdapter adapter, INetworkNode node)
        {
            Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            Node = node??throw new ArgumentNullException(nameof(node));
        }

        public override string ToString()
        {
            return GetType().Name + "(" + Node?.ToString() + ")";
        }

        public bool WantRelay(Message message)
        {
            bool result = false;
            // Nodes that do not implement INetworkNodeOptions are not asked, and the answer is
            // then false.
            if (Node is INetworkNodeOptions options)
            {
                result = options.WantRelay(message);
            }
            return result;
        }
    }
}
