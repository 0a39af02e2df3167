/*
 * Turns bind requests into TCP listeners, outgoing connectors or routing-table entries, and keeps
 * the set of live connectors. Each listener accepts clients on callback threads and only queues a
 * ListenerAcceptedEvent. The handler registered in the constructor then creates the incoming
 * connector through ConnectorInstall, which is also used by outgoing connects. Connectors are
 * keyed by "tcp:" plus the remote endpoint and count as pending until they report connected or
 * closed. Their state changes are registered with a lazily built connection manager, whose
 * availability events come back as queued events that update NRT. The local address is fixed on
 * first read, so its setters must run before then.
 */
using Common;
using Common.Buffering;
using Common.Stateful;
using BRIVOTEC.Converters;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Connections;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Network.Routing;
using BRIVOTEC.Network.Sockets.Abstract;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BRIVOTEC.Network.Exceptions;

namespace BRIVOTEC.Network.Sockets
{
    public class LocalNetworkAdapter : NetworkAdapter, INetworkAdapterRouting
    {
        /// <summary>
        /// Built on the first read of LocalAddress by ValidateLocalAddress; once built,
        /// SetLocalAddress throws instead of being silently ignored.
        /// </summary>
        private readonly Lazy<NetworkAddress> _localaddress;
        /// <summary>
        /// Keyed as "tcp:" plus the local endpoint; BindListener skips keys already present, so
        /// binding one endpoint twice yields one listener.
        /// </summary>
        private readonly Dictionary<string, Listener> _listeners;
        /// <summary>
        /// Holds incoming and outgoing connectors keyed as "tcp:" plus the remote endpoint, guarded
        /// by SyncRoot; an entry is removed when its connector reports closed.
        /// </summary>
        private readonly Dictionary<string, IConnector> _connectors;
        /// <summary>
        /// Connectors that were installed but have not yet reported connected or closed;
        /// IsConnectionPending is true while any remain.
        /// </summary>
        private readonly HashSet<IConnector> _pendingconnectors;
        private readonly Lazy<IConnectionManager> _connectionmanager;

        /// <summary>
        /// Inputs read once by ValidateLocalAddress; an explicit address wins over a network name.
        /// </summary>
        private NetworkAddress _givenlna;
        private string _givennetworkname;

        public override NetworkAddress LocalAddress { get => _localaddress.Value; set => SetLocalAddress(value); }
        /// <summary>
        /// The getter goes through LocalAddress and so forces address resolution; a name set after
        /// that has no effect.
        /// </summary>
        public override string NetworkName { get => LocalAddress.NetworkName; set => SetNetworkName(value); }

        private void SetNetworkName(string value)
        {
            _givennetworkname = value;
        }

        public sealed override IEnumerable<IConnector> Connections => GetConnectors();

        private IEnumerable<IConnector> GetConnectors()
        {
            IEnumerable<IConnector> c;
            lock (SyncRoot)
            {
                c = _connectors.Values;
            }

            return c;
        }

        protected override IConnectionManager CM => _connectionmanager.Value;
        protected override bool IsConnectionPending => 0 < _pendingconnectors.Count;

        /// <summary>
        /// Each AddHandler routes one queued event type to its Process method, so work queued from
        /// socket callbacks and the connection manager is handled by the adapter's own event
        /// processing.
        /// </summary>
        public LocalNetworkAdapter()
        {
            _localaddress = new Lazy<NetworkAddress>(ValidateLocalAddress);
            _connectionmanager = new Lazy<IConnectionManager>(ValidateConnectionManager);
            _connectors = new Dictionary<string, IConnector>();
            _listeners = new Dictionary<string, Listener>();
            _pendingconnectors = new HashSet<IConnector>();
            AddHandler<ListenerStartEvent>(ProcessListenerStart);
            AddHandler<ListenerAcceptedEvent>(ProcessListenerAccepted);
            AddHandler<ConnectionStateChangedEvent>(ProcessConnectionStateChanged);
            AddHandler<ConnectorListingEvent>(ProcessConnectorListing);
        }

        /// <summary>
        /// Throws after first evaluation, because the lazily cached address would otherwise keep
        /// the old value without notice.
        /// </summary>
        private void SetLocalAddress(NetworkAddress value)
        {
            if (_localaddress.IsValueCreated)
            {
                throw new InvalidOperationException("E5082-17: local address already evaluated.");
            }

            _givenlna = value;
        }

        /// <summary>
        /// Priority: given address, then an address computed from the given network name, then a
        /// fresh allocation using Tag, or "N" when Tag is null.
        /// </summary>
        private NetworkAddress ValidateLocalAddress()
        {
            NetworkAddress a;
            if (_givenlna != null) a = _givenlna;
            else if (_givennetworkname != null) a = NetworkAddressManager.ComputeAddress(_givennetworkname);
            else
            {
                a = NetworkAddressManager.AllocateAddress(Tag ?? "N");
            }

            Trace(ShowVerbose, "M3972-08: using adapter address " + a + " " + NetworkAddressConverter.ToDisplayString(a));

            return a;
        }

        private IConnectionManager ValidateConnectionManager()
        {
            var m = new ConnectionManager();
            // Availability is queued as an event rather than applied here, so NRT is only updated
            // inside ProcessConnectionStateChanged.
            m.AvailabilityChanged += (sender, args) => QueueEvent(new ConnectionStateChangedEvent(args.Address, args.IsAvailable));
            return m;
        }

        /// <summary>
        /// Tries the argument kinds in order; a string is accepted only if it parses as
        /// "host:port". Whenever no specific binder accepts, base.BindHandler gets the event. The
        /// return value is false in every case.
        /// </summary>
        protected override bool BindHandler(BindEvent e)
        {
            var bound = false;

            if (e.Argument is IPEndPoint ep)
            {
                bound = BindIPEndPoint(e.Action, ep);
            }
            else if (e.Argument is IConnector connector)
            {
                bound = BindConnector(e.Action, connector);
            }
            else if (e.Argument is ServiceEndpointDescriptor descriptor)
            {
                bound = BindServiceEndpointDescriptor(e.Action, descriptor);
            }
            else if (e.Argument is string argument)
            {
                if (TryParseIPEndPoint(argument, out var lep))
                {
                    bound = BindIPEndPoint(e.Action, lep);
                }
                else
                {
                    Warning(true, $"W5204-03: CUBE.NET bind argument {argument.Quote()} was not accepted.");
                }
            }

            if (!bound)
            {
                base.BindHandler(e);
            }

            return false;
        }

        /// <summary>
        /// Starts listeners bound earlier. BindListener already queued a start for each, but
        /// RawListener.Start ignores repeats through WasStarted.
        /// </summary>
        protected override void OnEnterReady()
        {
            base.OnEnterReady();
            foreach (var l in _listeners.Values) QueueEvent(new ListenerStartEvent(l));
        }

        /// <summary>
        /// Listeners stop first so no new clients are accepted. Then connectors from the
        /// dictionary, taken under the lock, and those known to the connection manager are
        /// collected. The finally block disposes them even if a listener's Stop throws.
        /// </summary>
        protected override bool OnEnterStopping()
        {
            var dcx = new DisposalContext(true);
            try
            {
                foreach (var l in _listeners.Values) l.Stop();
                lock (SyncRoot)
                {
                    dcx.AddDisposal(_connectors.Values);
                }

                dcx.AddDisposal(CM.Connectors);
            }
            finally
            {
                dcx.Dispose();
            }

            return base.OnEnterStopping();
        }

        #region STANDARD ADAPTER BEHAVIOR

        private abstract class ConnectorEvent : EventBase
        {
            public IConnector Connector { get; }

            public ConnectorEvent(IConnector connector)
            {
                Connector = connector;
            }

            public override string ToString() => GetType().Name + "(" + Connector.RemoteEP + ", " + Connector + ")";
        }

        #endregion

        #region ADAPTER EVENTS

        /// <summary>
        /// A failing start, such as a port already in use, becomes a warning so that other queued
        /// events still run.
        /// </summary>
        private void ProcessListenerStart(ListenerStartEvent e)
        {
            try
            {
                e.Listener.Start();
            }
            catch (Exception ex)
            {
                Warning(true, "W4061-09: listener [" + e.Listener + "] error: " + ex.Message, ex);
            }
        }

        private void ProcessListenerAccepted(ListenerAcceptedEvent e)
        {
            Accept(e.Listener, e.C);
        }

        private void ProcessConnectorListing(ConnectorListingEvent e)
        {
            // Returns a copy, so the caller's array does not change as connectors come and go;
            // Complete signals the waiting event.
            e.Result = _connectors.Values.ToArray();
            e.Complete();
        }

        private void ProcessConnectionStateChanged(ConnectionStateChangedEvent e)
        {
            NRT.SetAdapterStatus(e.Address, e.IsAvailable);
            TriggerConnectionChange();
        }

        #endregion

        #region INetworkAdapterRouting IMPLEMENTATION

        /// <summary>
        /// Exports entries modified no earlier than notbefore whose metric is at most 0, with no
        /// count limit. RoutingRuleCreate adds 1 to each metric.
        /// </summary>
        public IEnumerable<RoutingRule> RoutingPull(DateTime notbefore)
        {
            return NRT.ReadEntries(notbefore, int.MaxValue, r => r.Metric <= 0).Select(RoutingRuleCreate);
        }

        /// <summary>
        /// Rules come from the adapter at address. A positive metric adds a route through that
        /// adapter, creating the entry if needed; otherwise the adapter is marked unavailable on an
        /// existing entry only. If the sender built the rules with RoutingPull, an entry of metric
        /// 0 arrives as 1 and adds a route, while metric −1 arrives as 0 and marks the adapter
        /// down.
        /// </summary>
        public void RoutingPush(NetworkAddress address, RoutingRule[] routes)
        {
            foreach (var rr in routes)
            {
                if (0 < rr.Metric)
                {
                    var r1 = new RemoteAdapterRoute(address, rr.Metric);
                    var r2 = NRT.GetEntry(rr.Destination, true);
                    r2.AddRoute(r1);
                }
                else
                {
                    var r3 = NRT.GetEntry(rr.Destination, false);
                    r3?.SetAdapterStatus(address, false);
                }
            }
        }

        private RoutingRule RoutingRuleCreate(LogicalEntry e)
        {
            return new RoutingRule
            {
                Timestamp = e.LastModified,
                Destination = e.DestinationAddress,
                Metric = e.Metric + 1
            };
        }

        #endregion

        #region LISTENER

        /// <summary>
        /// IsProtected selects the secure path in CreateIncomingConnector for accepted clients; URI
        /// is what GetListenerEndpoints reports.
        /// </summary>
        protected abstract class Listener
        {
            public abstract bool IsProtected { get; }

            public bool IsEnabled { get; private set; }
            public LocalNetworkAdapter Parent { get; }
            public virtual string URI => null;

            public Listener(LocalNetworkAdapter parent)
            {
                Parent = parent;
                IsEnabled = true;
            }

            public abstract void Start();
            public abstract void Stop();
        }

        private class RawListener : Listener
        {
            private bool WasStarted { get; set; }
            public IPEndPoint EP { get; }
            public TcpListener L { get; }
            public override bool IsProtected { get; }

            public override string URI => "tcp:" + EP;

            public RawListener(LocalNetworkAdapter parent, IPEndPoint ep, bool raw) : base(parent)
            {
                EP = ep;
                L = new TcpListener(EP);
                // Only BindRaw makes an unprotected listener. In this class the secure connector
                // path throws, so clients accepted by a protected listener need an override of
                // CreateIncomingConnector.
                IsProtected = !raw;
            }

            protected bool Verbose => false;

            public override string ToString() => GetType().Name + "(" + EP + ")";

            /// <summary>
            /// A guarded start: a second start event is a no-op, and the first one begins the
            /// accept chain.
            /// </summary>
            public override void Start()
            {
                if (!WasStarted)
                {
                    L.Start();
                    WasStarted = true;
                    Parent.Trace(Verbose, "M3965-05: listener " + EP + " start ...");
                    AcceptStart();
                }
            }

            public override void Stop()
            {
                // Stopping the socket ends any outstanding accept, and AcceptCompleted ignores the
                // resulting ObjectDisposedException.
                L.Stop();
                if (WasStarted)
                {
                    WasStarted = false;
                    Parent.Trace(Verbose, "M4033-11: listener " + EP + " stopped.");
                }
            }

            /// <summary>
            /// Keeps one asynchronous accept outstanding; each completion re-arms the next.
            /// </summary>
            private void AcceptStart()
            {
                L.BeginAcceptTcpClient(AcceptCompleted, null);
            }

            /// <summary>
            /// Runs on a callback thread, so it only queues the client for the adapter instead of
            /// touching adapter state. It re-arms after queueing, and after other failures only
            /// while the listener is still started.
            /// </summary>
            private void AcceptCompleted(IAsyncResult ar)
            {
                try
                {
                    var c = L.EndAcceptTcpClient(ar);
                    Parent.QueueEvent(new ListenerAcceptedEvent(this, c));
                    AcceptStart();
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception ex)
                {
                    Log.CreateWarning().WithHeader("W4033-12: listener accept failed [" + ex.GetType().Name + "]:").WithExceptionData(ex).Submit();
                    if (WasStarted)
                    {
                        // A Stop racing this callback makes the re-arm throw; the stopped
                        // listener then needs no further accept.
                        try
                        {
                            AcceptStart();
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }
                }
            }
        }

        private class ListenerStartEvent : EventBase
        {
            public Listener Listener { get; }

            public ListenerStartEvent(Listener listener)
            {
                Listener = listener;
            }
        }

        private class ListenerAcceptedEvent : EventBase
        {
            public TcpClient C { get; }
            public Listener Listener { get; }

            public ListenerAcceptedEvent(Listener listener, TcpClient client)
            {
                Listener = listener;
                C = client;
            }
        }

        private class ConnectionStateChangedEvent : EventBase
        {
            public NetworkAddress Address { get; }
            public bool IsAvailable { get; }

            public ConnectionStateChangedEvent(NetworkAddress address, bool isavailable)
            {
                Address = address;
                IsAvailable = isavailable;
            }
        }

        /// <summary>
        /// Result is filled by ProcessConnectorListing before the event completes.
        /// </summary>
        private class ConnectorListingEvent : WaitableEventBase
        {
            public IConnector[] Result;
        }

        #endregion

        #region BINDING

        /// <summary>
        /// Bind and BindRaw both create a listener, and raw is true only for BindRaw. Any other
        /// action throws instead of falling back to the base handler.
        /// </summary>
        private bool BindIPEndPoint(BindAction action, IPEndPoint ep)
        {
            switch (action)
            {
                case BindAction.Bind:
                case BindAction.BindRaw:
                    BindListener(ep, BindAction.BindRaw == action);
                    break;
                case BindAction.Connect:
                    BindConnect(ep);
                    break;
                default:
                    throw new NotSupportedException(
                        $"E3924-04: network adapter action [{action}] was not supported for endpoint [{ep}].");
            }

            return true;
        }

        /// <summary>
        /// Only RouteInsert is handled; other actions return false so the base handler sees them.
        /// </summary>
        private bool BindConnector(BindAction action, IConnector connector)
        {
            var bound = false;
            if (action == BindAction.RouteInsert)
            {
                BindAdapterRouteInsert(connector);
                bound = true;
            }

            return bound;
        }

        /// <summary>
        /// Adds a metric-1 route via the connector's remote address, creating the routing entry if
        /// it is absent.
        /// </summary>
        private void BindAdapterRouteInsert(IConnector connector)
        {
            var ad = connector.RemoteAddress;
            var rt = new RemoteAdapterRoute(ad, 1);
            var re = NRT.GetEntry(ad, true);
            re.AddRoute(rt);
        }

        private void BindListener(IPEndPoint ep, bool raw)
        {
            var key = "tcp:" + ep;

            if (!_listeners.ContainsKey(key))
            {
                var lr = CreateListener(ep, raw);
                _listeners.Add(key, lr);
                QueueEvent(new ListenerStartEvent(lr));
            }
        }

        /// <summary>
        /// Uses the same key format as Accept, so an incoming and an outgoing connector to one
        /// remote endpoint share one slot, and the second is not created.
        /// </summary>
        private void BindConnect(IPEndPoint ep)
        {
            var key = GetEndPointKey(ep);
            ConnectorInstall(key, () => CreateOutgoingConnector(ep));
        }

        /// <summary>
        /// Each binding adds a metric-2 route to the service address via that binding's adapter.
        /// All routes go into one entry, created if absent.
        /// </summary>
        private bool BindServiceEndpointDescriptor(BindAction action, ServiceEndpointDescriptor sep)
        {
            var bound = false;
            // Lookups bind the descriptor they found with Bind; Connect does the same.
            if (action == BindAction.Bind || action == BindAction.Connect)
            {
                foreach (var k in sep.Bindings)
                {
                    ILogicalRoute rt = new RemoteAdapterRoute(k.AdapterAddress, 2);
                    var re = NRT.GetEntry(sep.ServiceAddress, true);
                    re.AddRoute(rt);
                }

                bound = true;
            }

            return bound;
        }

        protected virtual Listener CreateListener(IPEndPoint ep, bool raw)
        {
            return new RawListener(this, ep, raw);
        }

        protected virtual IConnector CreateOutgoingConnector(IPEndPoint ep)
        {
            return new RawOutgoingConnector(this, ep);
        }

        protected virtual IConnector CreateIncomingConnector(TcpClient c, bool secure)
        {
            if (!secure) return new RawIncomingConnector(this, c);
            throw new NotSupportedException($"E4867-09: adapter [{this}] does not provide secure connections.");
        }

        /// <summary>
        /// The factory runs under SyncRoot and only for a new key; for a duplicate key it is never
        /// called and c stays null. The connector is marked pending before Start, which runs
        /// outside the lock, so an early state change already finds it in the pending set.
        /// </summary>
        private void ConnectorInstall(string key, Func<IConnector> factory)
        {
            IConnector c = null;
            lock (SyncRoot)
            {
                if (!_connectors.ContainsKey(key))
                {
                    c = factory();
                    _connectors.Add(key, c);
                    Trace(ShowConnection,
                        $"M4061-13: connector {key.Quote()} [{c}] added, starting ...");
                    c.StateChanged += OnConnectorStateChanged;
                    ConnectorSetPending(c, true);
                }
            }

            c?.Start();
        }

        private void ConnectorSetPending(IConnector connector, bool ispending)
        {
            lock (SyncRoot)
            {
                if (ispending) _pendingconnectors.Add(connector);
                else _pendingconnectors.Remove(connector);
            }
        }

        /// <summary>
        /// Every state change registers the connector with the connection manager. On close, it
        /// leaves the pending set and the dictionary, and its disposal is deferred to a worker
        /// instead of running inside its own event. On connect, it only leaves the pending set.
        /// </summary>
        private void OnConnectorStateChanged(object sender, EventArgs e)
        {
            if (sender is IConnector connector)
            {
                CM.Register(connector);
                if (connector.IsClosed)
                {
                    ConnectorSetPending(connector, false);
                    if (connector.RemoteEP is IPEndPoint ep)
                    {
                        var key = GetEndPointKey(ep);
                        lock (SyncRoot)
                        {
                            _connectors.Remove(key);
                        }
                    }
                    else
                    {
                        Warning("W4061-14: connector endpoint expected.");
                    }

                    DeferredCompletionWorker.Instance.QueueWork(() => { connector.Dispose(); });
                }
                else if (connector.IsConnected)
                {
                    ConnectorSetPending(connector, false);
                }
            }
        }

        /// <summary>
        /// Connection-manager endpoints are added only for Publication scope; other scopes return
        /// the base list unchanged.
        /// </summary>
        protected override IEnumerable<AdapterData> AdapterBindingQuery(BindScope scope)
        {
            var abs = base.AdapterBindingQuery(scope).ToList();

            if (BindScope.Publication == scope)
            {
                abs.AddRange(CM.QueryPublicationEndpoints());
            }

            return abs;
        }

        #endregion

        /// <summary>
        /// A lazy iterator: _listeners is read when the caller enumerates, not when this is called.
        /// </summary>
        protected sealed override IEnumerable<string> GetListenerEndpoints()
        {
            foreach (var l in _listeners.Values) yield return l.URI;
        }

        private void Accept(Listener listener, TcpClient c)
        {
            // The key matches the format of GetEndPointKey.
            var key = "tcp:" + c.Client.RemoteEndPoint;
            // Stays false if the key already exists or CreateIncomingConnector throws. The finally
            // block then closes the client, and a thrown exception still propagates.
            var used = false;
            try
            {
                ConnectorInstall(key, () =>
                {
                    var n = CreateIncomingConnector(c, listener.IsProtected);
                    used = true;
                    return n;
                });
            }
            finally
            {
                if (!used) c.Close();
            }
        }

        private string GetEndPointKey(IPEndPoint ep)
        {
            return "tcp:" + ep;
        }

        private bool TryParseIPEndPoint(string argument, out IPEndPoint tep)
        {
            tep = null;
            var p = argument.Split(':');
            var s = p.FirstOrDefault();
            if (int.TryParse(p.Skip(1).FirstOrDefault(), out var port))
            {
                if (IPAddress.TryParse(s, out var ip)) tep = new IPEndPoint(ip, port);
                else if (NameValidation.ValidateHostName(s)) tep = TryResolveDnsName(s, port);
                else tep = null;
            }

            return tep != null;
        }

        /// <summary>
        /// Takes the first address DNS returns. A SocketException or an empty result gives null and
        /// logs a warning.
        /// </summary>
        private IPEndPoint TryResolveDnsName(string host, int port)
        {
            IPEndPoint ep = null;
            IPAddress ip;
            try
            {
                ip = Dns.GetHostAddresses(host).FirstOrDefault();
            }
            catch (SocketException)
            {
                ip = null;
            }

            if (ip != null) ep = new IPEndPoint(ip, port);
            if (ep == null)
            {
                Warning(true, $"W5204-04: DNS name {host.Quote()} unresolved.");
            }

            return ep;
        }
    }
}
