using BRIVOTEC.Network.Physical.Elements;

namespace BRIVOTEC.Network.Abstract;

/// <summary>
/// Provides the 'connection manager' interface for a node via its associated network adapter
/// </summary>
public interface IConnectionManager
{
    /// <summary>
    /// Returns the collection of connectors associated the conncetion manager instance
    /// </summary>
    IEnumerable<IConnector> Connectors { get; }
    /// <summary>
    /// Registrers a new connector with the connection manager
    /// </summary>
    /// <param name="connector">The connector that is being registered</param>
    void Register(IConnector connector);
    /// <summary>
    /// Returns the connector for a logical destination given its logical address
    /// </summary>
    /// <param name="address">The address that is being searched for - logical address of the node</param>
    /// <returns>The connector instance if found, or null if no conncetion is available or known</returns>
    IConnector? Select(NetworkAddress address);

    /// <summary>
    /// Returns an enumeration of the adapter data obejcts so that other fabric providers may access and search for
    /// a particular adapter in their own context, including connection, routing table, and network contexts.
    /// </summary>
    IEnumerable<AdapterData> QueryPublicationEndpoints();
}
