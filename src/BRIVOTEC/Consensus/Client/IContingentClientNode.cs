using BRIVOTEC.Consensus.Client.Events;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using DRATAVEL.Network;
using DRATAVEL.Security;

namespace BRIVOTEC.Consensus.Client;

/// <summary>
/// Interface for public APIs to the service context of integration into the contingent
/// </summary>
public interface IContingentClientNode
{
    /// <summary>
    /// Adapter through which the client reaches the contingent.
    /// </summary>
    INetworkAdapter Adapter { get; }
    string ContingentName { get; }
    /// <summary>
    /// Addresses of the nodes that make up the contingent.
    /// </summary>
    NetworkAddress[] ContingentNodes { get; }

    event ContingentTicketEventHandler TicketEvent;
    event AccessTokenEventHandler TokenEvent;

    /// <summary>
    /// Runs an operation and completes with the operation once it has finished.
    /// </summary>
    Task<Operation> Execute(Operation operation);

    /// <summary>
    /// Adds a listener, or removes it when remove is true; the result reports whether the change
    /// took effect.
    /// </summary>
    bool RegisterNotificationListener(IContingentClientNotificationListener listener, bool remove = false);
}

/// <summary>
/// A notification listener is able to register for key observance as well as monitor the
/// contingent state.
/// </summary>
public interface IContingentClientNotificationListener : INotificationListener, IDisposable
{
    /// <summary>
    /// When notification from the contingent node becomes generally available, the caller
    /// will check the requesting key against the registered keys
    /// </summary>
    void Notify(ConsensusKey key);
}
