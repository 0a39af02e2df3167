/*
 * Wraps a component in the accessor for the first of four interfaces it implements; null throws
 * ArgumentNullException, and any other object throws NotSupportedException.
 */
using System;
using BRIVOTEC.Consensus;
using BRIVOTEC.MIF.Abstract;
using BRIVOTEC.MIF.Accessors;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;

namespace BRIVOTEC.MIF;

public static class CubeMifAccessorFactory
{
    public static IMIComponentAccessor GetAccessor(object component)
    {
        component = component ?? throw new ArgumentNullException(nameof(component));

        // Case order decides the result: an object implementing both INetworkAdapter and
        // IConsensusNode gets the adapter accessor.
        return component switch
        {
            INetworkAdapter adapter => new NetworkAdapterMIAccessor(adapter),
            IConsensusNode node => new ConsensusNodeMIAccessor(node),
            INetworkNode networknode => new NetworkNodeMIAccessor(networknode),
            IServiceCatalog catalog => new ServiceCatalogMIAccessor(catalog),
            _ => throw new NotSupportedException($"E4119-08: CUBE/MI component [{component}] accessor unavailable.")
        };
    }
}
