using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Services.Resolver;

namespace BRIVOTEC.Network.Abstract;

/// <summary>
/// A service catalog is an implementation-level concern for managinbg the lifetimes and behaviors of a catalog of service endpoints,
/// and provides object locating semantics in adition to security and authenticatoin provisioning behaviors.
/// </summary>
/// <remarks>
/// Each service provider instance maintains its own service endpoint catalog, with endpoints resulting in actively published services, binding copies of services that are not provisioned but relayed only, and cached (subscription) services.
/// 
/// Consumers (clients) of services do not have a reference to the catalog itself, and these are used on a server only instance.
/// </remarks>
public interface IServiceCatalog
{
    /// <summary>
    /// Gets an enumerable of strings, which are the service names which are currently registered as part of the catalog instance
    /// </summary>
    IEnumerable<string> Names { get; }

    /// <summary>
    /// Adds or updates a catalog entry from a resolver element and returns the outcome.
    /// </summary>
    CatalogResult Write(ServiceResolverElement element);

    /// <summary>
    /// Gets a collection of endpoints (deep copies of internal data, or cloned from deep copies) for a service
    /// </summary>
    /// <param name="sname">The name of the service as confirmed to be existing in the <see cref="ServiceResolverAdapter.Schemas"/> array</param>
    IEnumerable<ServiceEndpointDescriptor> Read(string sname);
}

/// <summary>
/// Represents the abstract interface for an implementable service dispatcher
/// </summary>
/// <remarks>
/// A service dispatcher is a network node interface, but which has the additional characteristic of being available for the direct routing
/// pattern of 'service resolution'. Service resolution is the process of returning an accessor for a service instance host for an identifable
/// named service.
/// </remarks>
public interface IServiceDispatcher
{
    /// <summary>
    /// Gets an IEnumerable of INetworkNode that are registeredd as a part of the service dispatcher instace
    /// </summary>
    IEnumerable<INetworkNode> GetServiceNodes();
    /// <summary>
    /// Registers a service note with the dispatcher
    /// </summary>
    /// <param name="node">The node that is being registered as part of the dispatcher</param>
    /// <param name="selector">The selector that an incoming DSS message that is conveyed
    /// will use to locate a service instance that the message applies to</param>
    void RegisterService(INetworkNode node, Func<Message, bool> selector);
    /// <summary>
    /// Unregisters service resolver infrastructure for a specific instance
    /// </summary>
    void UnRegisterService(INetworkNode node);
}
