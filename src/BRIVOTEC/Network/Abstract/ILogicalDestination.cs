using BRIVOTEC.Network.Routing;

namespace BRIVOTEC.Network.Abstract;

/// <summary>
/// Represents the logical destination in the routing table of an <see cref="INetworkAdapter"/>.
/// </summary>
/// <remarks>
/// A logical destination represents a destination node, and has zero to one choice(s) of <see cref="ILogicalRoute"/>
/// by which the destination may be communicated through the adapter. Logical destinations with no routes do not connect to
/// the given node and must ISSA, MIFCON or pass the message into the adapter below THAT get a route.
/// </remarks>
public interface ILogicalDestination
{
    /// <summary>
    /// Gets the set of all route options and is ordered based on the implementation type of the route and the ad value (default or overridden) that are associated with
    /// each rule
    /// </summary>
    IEnumerable<ILogicalRoute> AllRoutes { get; }
    /// <summary>
    /// Gets the route instance that is currently in use as the best choice for connecting with the node by address. The routing table of the ILN <see cref="LogicalNetworkProcessor"/> represents a set of 0-1 route snapshots for any given address.
    /// 
    /// There may be more than one route to a given destination, from the perspectives of ad-value, route metric and route type, unexpired routes whise subnets (or walks)
    /// overlap and the next-HOP, or gateway address that provides the route, and the interface or origin segment of the network route value
    /// </summary>
    ILogicalRoute? BestRoute { get; }
    /// <summary>
    /// Address that this routing table entry is for.
    /// </summary>
    NetworkAddress DestinationAddress { get;  }
    /// <summary>
    /// Gets the flag that can be set to true indicating that the destination should not be used
    /// anymore until a new set of route rules are establised
    /// </summary>
    bool IsAvailable { get;  }

    /// <summary>
    /// Expiry state of the entry, and the time it last changed.
    /// </summary>
    bool IsExpired { get;  }
    DateTime LastModified { get;  }
}

/// <summary>
/// The basic abstract interface for a single logical route (to a destination) whether via direct route (on an adapter), an advertised route
/// from a remote adapter, or a cached route using a previously-advertised value
/// </summary>
public interface ILogicalRoute
{
    /// <summary>
    /// The network address of the adapter providing the route instance
    /// </summary>
    NetworkAddress AdapterAddress { get; }
    /// <summary>
    /// Gets the metric that is used to choose the routeAd (Administrative distance)
    /// </summary>
    int Metric { get; }
}
