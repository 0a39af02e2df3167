/*
 * Defines the base of a layered HTTP server whose derived layers are driven by an event-driven
 * state machine. The nested state classes are distinct types that are tested with `is`, and each
 * event class carries the data for one kind of request to a handler. The abstract members are
 * filled in by the layers below. The file also holds the configuration properties and logging
 * helpers gated by class trace flags. Every state and event returns its type name from ToString,
 * so log lines show which state or event is involved.
 */
using Common;
using Communication.Diagnostics;
using Communication.Interfaces;
using Communication.Interfaces.HTTP;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Data;
using Communication.Server.HTTP.Implementation.Context;
using Communication.Server.HTTP.Logging;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Text;
using System.Web;

namespace Communication.Server.HTTP.Implementation.Server
{
    /// <summary>
    /// Abstract HTTP server core.
    /// </summary>
    public abstract class HttpServer00Abstract : System.Web.HttpServerUtilityBase, IServerServiceControl
    {
        #region Internal state superset.

        // base states.
        protected abstract class StateBase
        {
            /// <summary>
            /// Returns the concrete type name, so a state logs as "Running", "PortWait" and so on,
            /// without extra formatting.
            /// </summary>
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        // Initial.
        protected class Initial : StateBase
        { }

        // Starting.
        protected class Starting : StateBase
        { }

        /// <summary>
        /// Entered while the listener endpoint cannot be bound and a timed retry is pending.
        /// </summary>
        protected class PortWait : StateBase
        { }

        // Running.
        protected class Running : StateBase
        { }

        // Stopped.
        protected class Stopped : StateBase
        { }

        // Failed.
        protected class Failed : StateBase
        {
            /// <summary>
            /// Carries the exception that caused the failure; the network layer passes it to every
            /// pending start waiter.
            /// </summary>
            public Exception Error { get; }
            /// <summary>
            /// Stores the error as given; nothing in this constructor checks it for null.
            /// </summary>
            public Failed(Exception error)
            {
                Error = error;
                return;
            }
        }

        // Disposing.
        protected class Disposing : StateBase
        { }

        // Final.
        protected class Final : StateBase
        { }

        #endregion

        #region Internal events.
        // base events.
        protected abstract class HttpServerEvent
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        /// <summary>
        /// Base for events whose sender waits for an outcome; handlers finish them through Complete
        /// with an error or null.
        /// </summary>
        protected abstract class HttpServerWaitableEvent : WaitableEvent
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        // start.
        protected class StartEvent : HttpServerWaitableEvent
        { }

        // startup-completed.
        protected class StartupCompletedEvent : HttpServerEvent
        { }

        // stop.
        protected class StopEvent : HttpServerEvent
        { }

        // add-handler-mapping.
        protected class AddHandlerMappingEvent : HttpServerWaitableEvent
        {
            /// <summary>
            /// Raw route prefix as supplied by the caller; the routing layer trims it and adds a
            /// leading slash before storing it.
            /// </summary>
            public readonly string Path;

            public readonly object Handler;

            public AddHandlerMappingEvent(string path, object routehandler)
            {
                Path = path;
                Handler = routehandler;
                return;
            }
        }

        // get-handler-mappings.
        protected class GetHandlerMappingsEvent : HttpServerWaitableEvent
        {
            /// <summary>
            /// Filled in by the routing layer before the event is completed, so a waiter should
            /// read it only after completion.
            /// </summary>
            public HttpHandlerMapping[] Results;
        }

        // listener-port-occupied.
        protected class ListenerPortOccupiedEvent : HttpServerEvent
        { }

        // listener-retry.
        protected class ListenerRetryEvent : HttpServerEvent
        { }

        // accept-begin.
        protected class AcceptBeginEvent : HttpServerEvent
        { }

        // accept-complete.
        protected class AcceptCompleteEvent : HttpServerEvent
        {
            /// <summary>
            /// Async result handed back by BeginAcceptTcpClient; it must be passed to
            /// EndAcceptTcpClient to obtain the client.
            /// </summary>
            public readonly IAsyncResult AR;
            public AcceptCompleteEvent(IAsyncResult ar)
            {
                AR = ar;
            }
        }

        // dispatch-client.
        protected class ClientDispatchEvent : HttpServerEvent
        {
            public System.Net.Sockets.TcpClient Client { get; }

            public ClientDispatchEvent(System.Net.Sockets.TcpClient client)
            {
                Client = client;
            }
        }

        // unregister-context.
        protected class UnRegisterContextEvent : HttpServerEvent
        {
            public readonly HttpContextLocal Context;

            public UnRegisterContextEvent(HttpContextLocal context)
            {
                Context = context;
            }
        }


        // error.
        protected class ErrorEvent : HttpServerEvent
        {
            public Exception Error { get; }

            public ErrorEvent(Exception error)
            {
                Error = error;
            }
        }

        // dispose.
        protected class DisposeEvent : HttpServerEvent
        { }


        #endregion

        #region Internal data structures.

        /// <summary>
        /// Pairs a normalized path prefix with the handler object that serves requests under it.
        /// </summary>
        protected class RoutingEntry
        {
            public string Prefix { get; }

            public object RouteHandler { get; }

            public RoutingEntry(string prefix, object routeHandler)
            {
                Prefix = prefix;
                RouteHandler = routeHandler;
                return;
            }
        }
        #endregion

        #region Abstract.

        /// <summary>
        /// Number of calls counted by the logging layer.
        /// </summary>
        public abstract int CallCount { get; }

        /// <summary>
        /// Number of registered client contexts, maintained by the contexts layer.
        /// </summary>
        public abstract int ConnectionCount { get; }

        public abstract EndPoint EndPoint { get; }

        public abstract IHttpHandlerWrapperFactory WrapperFactory { get; }

        public abstract System.Security.Authentication.SslProtocols Protocols { get; }

        public abstract object ServerCertificate { get; set; }

        public abstract HttpServer Server { get; }

        /// <summary>
        /// The current state, taken from the state machine in the state layer; the IsRunning
        /// property below depends on it.
        /// </summary>
        protected abstract StateBase State { get; }

        public abstract TimerScheduler Timers { get; }

        public abstract void Start();
        public abstract void Stop();

        #endregion

        #region Properties.

        public IPAddress Address { get; set; }
        public int Port { get; set; }
        public bool EnableLogging { get; set; }
        public bool EnableListenerPortRetry { get; set; }
        public IHttpResponseFormatter ResponseFormatter { get; protected set; }
        /// <summary>
        /// True only in the Running state, so it is false in PortWait even though start waiters
        /// have already been released there.
        /// </summary>
        public bool IsRunning { get { return State is Running; } }
        public string HostName { get; set; }
        public string Location { get { return GetLocation(); } }
        public string LogDirectory { get; set; }

        public bool RequireClientCertificate { get; set; }
        public bool UseIP4EndPoint { get; set; }

        public bool UseCertificateReload { get; set; }

        #endregion

        #region Virtual.

        /// <summary>
        /// Evaluated on every access, so changing the trace flags takes effect immediately.
        /// </summary>
        public virtual bool Verbose { get { return ClassTrace.IsTraceEnabled(typeof(HttpServerVerboseTraceFlag)); } }
        /// <summary>
        /// Warnings are shown when verbose tracing is on, even if the warnings flag itself is off.
        /// </summary>
        public virtual bool ShowWarnings { get { return Verbose || ClassTrace.IsTraceEnabled(typeof(HttpServerWarningsTraceFlag)); } }
        protected virtual bool ShowState { get { return ClassTrace.IsTraceEnabled(typeof(HttpServerStateTraceFlag)); } }
        protected virtual bool ShowEvents { get { return ClassTrace.IsTraceEnabled(typeof(HttpServerEventsTraceFlag)); } }

        #endregion

        #region Data.

        // logging.
        public bool DisableTrace { get; set; }

        #endregion

        #region Object.

        public override string ToString()
        {
            // Adds the endpoint in parentheses once it exists, which is after the network layer
            // first starts; until then only the type name is returned.
            return GetType().Name + (EndPoint == null ? "" : "(" + EndPoint + ")");
        }

        // event processing data flow helper.
        protected void Trace(string message)
        {
            Trace(Verbose, message);

            return;
        }

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                // Pads this server's name to 30 characters so that header lines from several
                // servers line up.
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }

            return;
        }

        protected void Status(string message)
        {
            // Status lines go out at network severity, but only when verbose tracing is on.
            if (Verbose)
            {
                Log.Create(LogSeverity.network).WithHeader("{0}", message).Submit();
            }

            return;
        }

        protected void Warning(string message, params object[] data)
        {
            Warning(ShowWarnings, message, data);

            return;
        }

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateWarning().WithHeader(message).WithData(data).Submit();
            }

            return;
        }

        /// <summary>
        /// Throws ApplicationException when the expression is false; a null message falls back to a
        /// fixed default text.
        /// </summary>
        protected static void Check(bool expression, string message = null)
        {
            if (!expression)
            {
                throw new ApplicationException(message ?? "E4992-10: HTTP server check.");
            }
            return;
        }

        protected virtual void OnBeforeStart()
        { }

        protected virtual void OnAfterStart()
        { }

        protected virtual void OnContextCreated(HttpContextLocal context)
        { }

        /// <summary>
        /// Returns null by default; derived servers override it to decide on client certificates.
        /// </summary>
        protected virtual CertificateValidationResult OnValidateClientCertificate(CertificateValidationParameters p)
        {
            return null;
        }

        private string GetLocation()
        {
            var s = new StringBuilder();

            // The scheme depends only on whether a server certificate is set.
            s.Append((ServerCertificate == null) ? "http" : "https");
            s.Append("://");
            // A configured HostName wins over the bound address.
            s.Append(HostName ?? Address?.ToString());

            if (Port > 0)
            {
                s.Append(":" + Port);
            }

            s.Append("/");

            return s.ToString();
        }

        #endregion
    }
}
