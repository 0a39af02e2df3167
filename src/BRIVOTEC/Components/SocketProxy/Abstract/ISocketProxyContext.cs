using System;
using System.Collections.Generic;

using BRIVOTEC.Components.SocketProxy.Events;

namespace BRIVOTEC.Components.SocketProxy.Abstract;

/// <summary>
/// One proxied connection: a TCP socket on one side and a pair of relay streams on the other,
/// driven by one callback per event.
/// </summary>
internal interface ISocketProxyContext : IDisposable
{
    void SocketConnectStart(SocketConnectStartEvent e);
    void SocketConnectComplete(SocketConnectCompleteEvent e);
    void SocketReadStart(SocketReadStartEvent e);
    void SocketReadComplete(SocketReadCompleteEvent e);
    void SocketWriteStart(SocketWriteStartEvent e);
    void SocketWriteComplete(SocketWriteCompleteEvent e);
    void SocketError(SocketErrorEvent e);
    void RelayConnectStart(RelayConnectStartEvent e);
    void RelayReadStart(RelayReadStartEvent e);
    void RelayReadComplete(RelayReadCompleteEvent e);
    void RelayWriteStart(RelayWriteStartEvent e);
    void RelayWriteComplete(RelayWriteCompleteEvent e);
    void RelayClosed(RelayClosedEvent e);

    /// <summary>
    /// The relay streams the context reads from and writes to.
    /// </summary>
    IEnumerable<object> GetRelayStreams();
}
