using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Diagnostics;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Routing;

namespace BRIVOTEC.Network;

/// <summary>
/// The public-facing interface described behavior of a single port network 'adapter' - to which nodes attach (i.e. memory, subscribe and unsubscribe)
/// </summary>
public interface INetworkAdapter : IDisposable, IServiceProvider
{
    /// <summary>
    /// Returns the collection of connections that the adapter is using
    /// </summary>
    IEnumerable<Abstract.IConnector> Connections { get; }
    /// <summary>
    /// Returns the collection of logical destinations that are in the adapter's core routing table
    /// </summary>
    IEnumerable<ILogicalDestination> Entries { get; }
    /// <summary>
    /// Gets an ID assigned to the instance that is unique to a running process
    /// </summary>
    int ID { get; }
    /// <summary>
    /// Gets or sets the node's local network address
    /// </summary>
    NetworkAddress LocalAddress { get; set; }
    /// <summary>
    /// Gets or sets the node's network name which is combined with its local network address to form the network address
    /// </summary>
    string NetworkName { get; set; }

    /// <summary>
    /// Event raised to indicate that the local routing information has changed (and is ready to be pushed to the remote if so interested)
    /// </summary>
    event EventHandler ConnectionChange;

    /// <summary>
    /// Raised when routing information changes.
    /// </summary>
    event EventHandler RoutingChange;

    /// <summary>
    /// Periodic timing event from the adapter.
    /// </summary>
    event EventHandler Tick;

    /// <summary>
    /// Binds...
    /// </summary>
    /// <param name="argument">An instance or connector destination</param>
    void Bind(object argument, BindAction action = BindAction.Bind);

    /// <summary>
    /// Dispatches a message into the adapter
    /// </summary>
    /// <param name="message">The message that is to be dispatched </param>
    /// <param name="source">An object that represents the direct source that the message is being sent from (i.e. a node, or a connector, etc)</param>
    void Dispatch(Message message, object? source = null);
    
    /// <summary>
    /// Gets the set of IP endpoints that the adapter has attempted to bind and publish
    /// </summary>
    IEnumerable<AdapterData> GetAdapterBindings(BindScope scope = BindScope.Default);
    
    /// <summary>
    /// Returns true if the route to the target node can be used based on current information
    /// </summary>
    bool IsRouteAvailable(NetworkAddress address);
    /// <summary>
    /// Returns true if the network address component matches the current local address, and optionally,
    /// the network name can be matched.
    /// </summary>
    /// <param name="address">An address that is checked for it's component parts</param>
    /// <returns>True (or false) based on whether the address provided has a host portion equal to this node instance's local address </returns>
    bool IsLocalAddress(NetworkAddress address);

    /// <summary>
    /// Starts the adapter.
    /// </summary>
    void Start();
}
