using System.Collections.Generic;

namespace BRIVOTEC.Network.Diagnostics;

/// <summary>
/// Provides diagnostic features on demand for a network node
/// </summary>
public interface INetworkAdapterDiagnostics
{
    /// <summary>
    /// Returns the collection of messaging contexts that are currently being processed by the network adapter instance
    /// </summary>
    IEnumerable<Abstract.IMessageContext> ActiveContexts { get; }

    /// <summary>
    /// Turns logging of connector frames on or off.
    /// </summary>
    bool ShowConnectorFrames { get; set; }
}
