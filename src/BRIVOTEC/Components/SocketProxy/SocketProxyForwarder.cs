/*
 * Accepts local TCP connections and hands each one to a ForwarderContext on the forwarder side.
 * Start opens the listener and begins the first accept. Each completed accept starts the next one
 * before handling its own client. The node resolves its service by name before the first relay,
 * and the events of all contexts are queued on this node and run by ForwarderContext.Dispatch.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;

using Common;

namespace BRIVOTEC.Components.SocketProxy
{
    /// <summary>
    /// Listens on a local TCP endpoint and carries each accepted connection over the CUBE network
    /// to the stub published under the service name, which connects on to the destination.
    /// </summary>
    public class SocketProxyForwarder : AuthenticatedClient, ISocketProxyService
    {
        private readonly TcpListener _listener;

        public SocketProxyForwarder(INetworkAdapter adapter, string servicename, IPEndPoint localendpoint, string destination)
            : base(adapter)
        {
            ServiceName = servicename;
            Destination = destination;
            // A null endpoint is refused here, at construction, not later at Start.
            _listener = new TcpListener(localendpoint ?? throw new ArgumentNullException(nameof(localendpoint)));

            // SocketProxyContextEvent events queued on this node are handed to
            // ForwarderContext.Dispatch.
            AddHandler<SocketProxyContextEvent>(ForwarderContext.Dispatch);
        }

        /// <summary>
        /// The endpoint the stub connects to for each forwarded connection.
        /// </summary>
        public string Destination { get; }

        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(SocketProxyEventsTraceFlag));

        protected override bool ShowConnect => ClassTrace.IsTraceEnabled(typeof(SocketProxyClientTraceFlag));

        public void Start()
        {
            _listener.Start();
            Trace(ShowConnect, LogSeverity.network, "M5175-49: forwarding " + _listener.LocalEndpoint + " to service " + ServiceName.Quote() + ".");
            _listener.BeginAcceptTcpClient(AcceptCompleted, null);
        }

        private async void AcceptCompleted(IAsyncResult ar)
        {
            TcpClient c;
            try
            {
                c = _listener.EndAcceptTcpClient(ar);
                // The next accept starts before this client is handled, so new connections are
                // taken while this one is still connecting to the service.
                _listener.BeginAcceptTcpClient(AcceptCompleted, null);
            }
            catch (ObjectDisposedException)
            {
                // Once Dispose has stopped the listener, the pending accept ends with this
                // exception and no further accept is started.
                return;
            }

            var context = new ForwarderContext(this, this, c, Destination);
            try
            {
                // The service is resolved again only when no earlier lookup succeeded, because a
                // failed lookup leaves IsConnected false. A failure here closes just this
                // connection through SocketError.
                await Connect(false);
                QueueEvent(new RelayConnectStartEvent(context));
            }
            catch (Exception ex)
            {
                QueueEvent(new SocketErrorEvent(context, ex));
            }
        }

        /// <summary>
        /// Lets the contexts queue their events on this node.
        /// </summary>
        T ISocketProxyService.QueueEvent<T>(T e) => QueueEvent(e);

        protected override void Dispose(bool disposing)
        {
            // Stopping the listener first ends the accept loop.
            _listener.Stop();
            base.Dispose(disposing);
        }
    }
}
