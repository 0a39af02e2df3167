using BRIVOTEC.Network;
using BRIVOTEC.Network.Routing;

namespace BRIVOTEC.Network.Abstract;

/// <summary>
/// An extended routing interface for the adapter that is subject of an employed use of the IREPS protocol for minimally immediate replication of route information
/// </summary>
/// <remarks>Not public</remarks>
interface INetworkAdapterRouting
{
    /// <summary>
    /// Returns routing rules changed since notbefore, so only newer rules are sent.
    /// </summary>
    IEnumerable<RoutingRule> RoutingPull(DateTime notbefore);
    /// <summary>
    /// Applies routing rules received from a remote adapter.
    /// </summary>
    void RoutingPush(NetworkAddress remoteaddress, RoutingRule[] routes);
}
