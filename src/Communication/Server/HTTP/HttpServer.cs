/*
 * Hosts the HTTP server front end. Most control calls are turned into events queued on the base
 * server, and Start, HandlerMappings and AddHandlerMapping wait for those events to finish. A
 * static connection manager shares one client-info record per remote IP address across all
 * connections. HttpServerMif adds a management view. It registers with MIManager as the server
 * starts and runs, unregisters it in the final state, and answers queries with record sets built
 * from the server state, the current connection contexts and the routing entries.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Collections.Generic;
using System.Linq;

using Common;

using Communication.Interfaces;
using Communication.Interfaces.HTTP;
using Communication.Server.HTTP.Implementation;
using Communication.Server.HTTP.Implementation.Server;

namespace Communication.Server.HTTP
{
    public static class HttpServerConnectionManager
    {
        static readonly object _lockobj = new object();
        static readonly Dictionary<string, HttpServerClientInfo> _clientmap = new Dictionary<string, HttpServerClientInfo>();

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while other threads add
        /// clients.
        /// </summary>
        public static IEnumerable<HttpServerClientInfo> Clients { get { lock(_lockobj) return _clientmap.Values.ToList(); } }


        /// <summary>
        /// The Conditional attribute removes calls to this method from builds without DEBUG
        /// defined, including the evaluation of their arguments.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        static void Trace( string format, params object[] args ) => Log.Trace("hscm: "+ format, args);

        public static HttpServerClientInfo GetInfo( TcpClient client )
        {
            var endpoint = client.Client.RemoteEndPoint;
            // For IP endpoints only the address text is used, so the port drops out of the key.
            // Any other endpoint type falls back to its full ToString form.
            var remoteip = ( endpoint is IPEndPoint ep ? ep.Address.ToString() : endpoint.ToString() );

            HttpServerClientInfo info;

            // Lookup and insert happen under one lock, so concurrent first connections from the
            // same address end up with the same info object.
            lock(_lockobj)
            {
                if(!_clientmap.TryGetValue(remoteip, out info))
                    _clientmap[remoteip] = info = new HttpServerClientInfo(remoteip);

                return info;
            }
        }
    }

    [ObjectFactory(-1)]
    public class HttpServer : HttpServer0Z, IHttpServer, IServerServiceControl, INetworkServer, IDisposable
    {
        /// <summary>
        /// Lazy defers the call to the virtual CreateWrapperFactory until WrapperFactory is first
        /// read, so the constructor does not call an overridable method.
        /// </summary>
        readonly Lazy<IHttpHandlerWrapperFactory> _factory;
        readonly TimerScheduler _timers;
        SslProtocols                                        _protocols;

        public override IHttpHandlerWrapperFactory WrapperFactory => _factory.Value;

        /// <summary>
        /// Blocks until the queued event has been processed and validated, then returns the
        /// mappings it collected.
        /// </summary>
        public IEnumerable<HttpHandlerMapping> HandlerMappings => this.QueueEvent(new GetHandlerMappingsEvent()).WaitAndValidate().Results;

        /// <summary>
        /// Gets or sets the session manager used by the server to track browser sessions; the default is null.
        /// </summary>
        public object SessionManager { get; set; }

        /// <summary>
        /// Gets or sets whether to suppress client throttle; the default is true.
        /// </summary>
        public bool DisablePerClientThrottle { get; set; }

        public bool EnableReceiveTimeout { get; set; }
        public bool EnableSendTimeout    { get; set; }
        public bool EnableExecuteTimeout { get; set; }

        /// <summary>
        /// Gets or sets whether to process proxy extension headers.
        /// </summary>
        public bool EnableProxyHeaders { get; set; }

        public string Label { get; set; }

        public sealed override HttpServer     Server => this;
        public sealed override TimerScheduler Timers => _timers;

        public sealed override SslProtocols   Protocols => _protocols;

        /// <summary>
        /// Defaults are: no SSL protocols, per-client throttle disabled, and receive timeout on.
        /// Send timeout, execute timeout and proxy headers stay false.
        /// </summary>
        public HttpServer()
        {
            _timers    = new TimerScheduler();
            _protocols = SslProtocols.None;
            _factory   = new Lazy<IHttpHandlerWrapperFactory>(CreateWrapperFactory);

            DisablePerClientThrottle = true;

            EnableReceiveTimeout = true;
        }

        protected virtual IHttpHandlerWrapperFactory CreateWrapperFactory() => new HttpHandlerWrapperFactory();

        /// <summary>
        /// Start waits for the start event to complete and be validated. Stop only queues its event
        /// and returns at once.
        /// </summary>
        public sealed override void Start() => this.QueueEvent(new StartEvent()).WaitAndValidate();

        public sealed override void Stop() => this.QueueEvent(new StopEvent());


        public void AddHandlerMapping( string path, object routehandler )
        {
            var evt = new AddHandlerMappingEvent(path, routehandler);

            // While IsProcessing is true, the mapping is applied directly instead of being queued
            // and waited on.
            if(IsProcessing)
                ProcessAddHandlerMapping(evt);
            else
                this.QueueEvent(evt).WaitAndValidate();
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Neither the stop nor the dispose event is waited for, so disposal can return before the
        /// server has stopped. The disposing flag is not used here.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            Stop();

            this.QueueEvent(new DisposeEvent());
        }

        internal void UnRegister( Abstract.HttpContextLocal context )
        {
            this.QueueEvent(new UnRegisterContextEvent(context));
        }
        /// <summary>
        /// Despite the name, this triggers execution on the context directly without going through
        /// the event queue.
        /// </summary>
        internal void QueueExecute( Abstract.HttpContextLocal context )
        {
            context.TriggerExecute();
        }
    }

    public class HttpServerMif : HttpServer, MIF.IMISource
    {
        DateTime _starttime;

        /// <summary>
        /// A query with no segments returns the server summary plus the list of available
        /// collections. Otherwise only the first segment name selects the data: "Connections" or
        /// "VirtualDirectory". Any other name throws NotSupportedException.
        /// </summary>
        Task<MIF.MIResult> MIF.IMISource.Query( MIF.MIQuery query )
        {
        var analyzer = new MIF.Converters.MIQueryAnalyzer(query);
        var mres     = new MIF.MIResult();

            mres.Origin = GetType().Name;

            if(analyzer.NumberOfSegments == 0)
                mres = mres.WithRecordSet(GetServerRS()).WithRecordSet(GetCollectionsRS());
            else switch(analyzer.Names.First())
            {
            case "Connections":
                mres = mres.WithRecordSet(GetConnectionsRS());
                break;
            case "VirtualDirectory":
                mres = mres.WithRecordSet(GetVirtualDirectoriesRS());
                break;
            default:
                throw new NotSupportedException("E4093-01: HTTP server MI segment " + analyzer.Names.First().Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not accepted.");
            }

            return Task.FromResult(mres);
        }


        protected override void OnStateChanged( HttpServer00Abstract.StateBase sold, HttpServer00Abstract.StateBase snew )
        {
            base.OnStateChanged(sold, snew);

            // Registration happens both on Starting and on Running. On Running the start time is
            // recorded before registering, so it is set by the time queries report it.
            if(snew is HttpServer00Abstract.Starting)
            {
                OnMIRegister();
            }
            else if (snew is HttpServer00Abstract.Running)
            {
                _starttime = DateTime.UtcNow;

                OnMIRegister();
            }
            else if(snew is HttpServer00Abstract.Final)
            {
                MIF.MIManager.Instance.UnRegister(this);
            }
        }

        void OnMIRegister()
        {
            MIF.MIManager.Instance.Register(this, new MIF.Data.MISourceParameters { Key = Label } );
        }

        MIF.Data.MIRecordSet GetCollectionsRS() => MIF.Data.MIRecordSetFactory.CreateCollection(new MIF.Data.MICollection[] {
                                                        new MIF.Data.MICollection("Connections"),
                                                        new MIF.Data.MICollection("VirtualDirectory")
                                                   });

        /// <summary>
        /// Only sessions that are HttpContextLocal instances are listed; other session types are
        /// skipped.
        /// </summary>
        MIF.Data.MIRecordSet GetConnectionsRS() => MIF.Data.MIRecordSetFactory.Create<Communication.Interfaces.HTTP.MIF.HttpConnectionMI>("Connections", GetSessions().OfType<Abstract.HttpContextLocal>().Select(ConvertContextToMI), MIF.Data.RecordSets.MIRecordSetFlags.None);

        MIF.Data.MIRecordSet GetVirtualDirectoriesRS() => MIF.Data.MIRecordSetFactory.Create<Communication.Interfaces.HTTP.MIF.HttpVirtualDirectoryMI>("VirtualDirectory", GetRoutingEntries().Select(ConvertRoutingEntry), MIF.Data.RecordSets.MIRecordSetFlags.None);

        MIF.Data.MIRecordSet GetServerRS() => MIF.Data.MIRecordSetFactory.CreateSelf(GetServerMI());

        Communication.Interfaces.HTTP.MIF.HttpServerMI GetServerMI()
        {
        var mi = new Communication.Interfaces.HTTP.MIF.HttpServerMI();

            mi.EndPoint        = EndPoint?.ToString();
            mi.Running         = (State is HttpServer00Abstract.Running);
            mi.ConnectionCount = ConnectionCount;
            mi.Implementation  = GetType().AssemblyQualifiedName;

            // StartTime is set only while running, because _starttime holds the previous run's
            // value after a stop, or the default before the first start.
            if(State is HttpServer00Abstract.Running)
                mi.StartTime = _starttime;

            return mi;
        }

        Communication.Interfaces.HTTP.MIF.HttpConnectionMI ConvertContextToMI( Abstract.HttpContextLocal context )
        {
            var item = new Communication.Interfaces.HTTP.MIF.HttpConnectionMI();

            item.RemoteEndPoint = context.ClientIP?.ToString();
            item.LocalEndPoint  = context.ServerIP?.ToString();
            item.BytesReceived  = context.BytesReceived;
            item.BytesSent      = context.BytesSent;
            item.StartTime      = context.StartTime;

            return item;
        }

        Communication.Interfaces.HTTP.MIF.HttpVirtualDirectoryMI ConvertRoutingEntry( HttpServer00Abstract.RoutingEntry entry )
        {
            var item = new Communication.Interfaces.HTTP.MIF.HttpVirtualDirectoryMI();
            // A null route handler leaves both type name fields unset, while the path is still
            // filled in.
            var type = entry.RouteHandler?.GetType();

            if(type != null)
            {
                item.HandlerTypeName      = type.Name;
                item.HandlerTypeReference = type.AssemblyQualifiedName;
            }

            item.Path = entry.Prefix;

            return item;
        }
    }
}
