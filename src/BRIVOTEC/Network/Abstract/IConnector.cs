using BRIVOTEC.Network.Physical.Elements;

namespace BRIVOTEC.Network.Abstract;

/// <summary>
/// Public-facing interface for any connection method in CUBE
/// </summary>
public interface IConnector : IDisposable
{
    /// <summary>
    /// Returns a collection of errors (if any) that are reported while the IConnector instance is/was active
    /// </summary>
    Exception? Error { get;  }

    /// <summary>
    /// Connection state flags; StateChanged is raised when they change.
    /// </summary>
    bool IsConnected { get;  }
    bool IsClosed { get;  }
    bool IsFailed { get;  }
    bool IsInbound { get;  }
    /// <summary>
    /// Gets the logical network address of the local connector endpoint
    /// </summary>
    NetworkAddress LocalAddress { get;  }
    /// <summary>
    /// Retrieves the physical-level local endpoint for the connector which can be resolved, if connected, to
    /// an individual stateful network connection, or the local endpoint for a server role with a 'listen' function
    /// and associated 'listen' sockets.
    /// </summary>
    object? LocalEP { get;  }
    /// <summary>
    /// Gets the logical network address of the remote connector endpoint
    /// </summary>
    NetworkAddress RemoteAddress { get;  }

    /// <summary>
    /// Adapter data of the remote side, or null when it is not known.
    /// </summary>
    AdapterData? RemoteAdapterData { get; } 

    /// <summary>
    /// Retrieves the physical-level remote endpoint for the connector which can be resolved, if connected, to
    /// an individual stateful network connection, or the remote endpoint for a server role with a 'listen' function
    /// and associated 'listen' sockets.
    /// </summary>
    object? RemoteEP { get;  }

    /// <summary>
    /// Event that is raised when the state of the connector has changed
    /// </summary>
    event EventHandler StateChanged;

    /// <summary>
    /// Starts a connector to asynchronously connect or bind and begin listening as needed
    /// </summary>
    void Start();

    /// <summary>
    /// Sends a message over this connection; the task finishes once it has been handed on.
    /// </summary>
    Task Dispatch(Message message);

    /// <summary>
    /// Stops the connector started by Start.
    /// </summary>
    void Stop();
}

/// <summary>
/// Provides an extended interface back referemce to the underlying logical route (or null if none is still attached)
/// </summary>
public interface ILocalRoute : ILogicalRoute
{
    /// <summary>
    /// Returns a network node instance providing intelligent addressing in the cases where the local
    /// route is 'selected' as being the active connection but multiple nodes possibly exist on the
    /// same logical node.
    /// </summary>
    INetworkNode? Node { get; }
}
