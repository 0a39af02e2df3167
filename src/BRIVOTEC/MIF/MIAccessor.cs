/*
 * Chooses the management-interface accessor for a component from its runtime type; anything other
 * than an adapter, node or catalog is rejected.
 */
using Common;
using BRIVOTEC.MIF.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;

namespace BRIVOTEC.MIF
{
    public class MIAccessor
    {
        public static IMIComponentAccessor GetAccessor(object component)
        {
            component = component ?? throw new ArgumentNullException(nameof(component));

            // The tests run in order and the first match wins, so a component that is both an
            // adapter and a node gets the adapter accessor.
            return
                component is INetworkAdapter adapter ? new Accessors.NetworkAdapterMIAccessor(adapter) :
                component is INetworkNode node ? new Accessors.NetworkNodeMIAccessor(node) :
                component is IServiceCatalog catalog ? new Accessors.ServiceCatalogMIAccessor(catalog) :
                throw new NotSupportedException($"E4119-08: CUBE/MI component [{component}] accessor unavailable.");
        }
    }
}
