using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Infrastructure;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Diagnostics;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Logical.Processing;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Routing;
using BRIVOTEC.Security;
using Common;
using Common.Collections;
using Common.Stateful;
using Common.Statistics;

namespace BRIVOTEC.Network.Logical
{
    /// <summary>
    /// Represents a <see cref="NetworkAdapter"/>
    /// </summary>
    public abstract partial class NetworkAdapter : StatefulObject, INetworkAdapter, INetworkAdapterAsync, INetworkAdapterDiagnostics, INetworkManagementNode, INetworkAdapterAccessControl
    {
        /// <summary>
        /// Represents the poll interval in milliseconds
        /// </summary>
        private const int PollInterval = 1000;

        /// <summary>
        /// Represents the local message processing map
        /// </summary>
        private readonly Lazy<NetworkRoutingTable> _addressmap;

        /// <summary>
        /// Represents the authentication manager
        /// </summary>
        private readonly Lazy<IAuthenticationManager> _authmgr;

        /// <summary>
        /// Represents an explicit notification event handler for when a connection status has been changed
        /// </summary>
        private EventHandler _connectionchange;

        /// <summary>
        /// Represents the collection of active message processing contexts
        /// </summary>
        private readonly HashSet<MessageContext> _contexts;

        /// <summary>
        /// Represents the collection of waiters for a ready state
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _readywaiters;

        /// <summary>
        /// Represents the collection of waiters for a stop sequence
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _stopwaiters;

        /// <summary>
        /// Represents the collection of route waiting message contexts
        /// </summary>
        private readonly HashSet<MessageContext> _routewaiters;

        /// <summary>
        /// Represents an explicit notification event handler for when a network address has been added
        /// </summary>
        private EventHandler _routingchange;

        /// <summary>
        /// Represents an explicit security provider
        /// </summary>
        private ISecurityProvider _explicitsecurity;

        /// <summary>
        /// Represents the last exception that occurred during the maintenance routine
        /// </summary>
        private Exception _tickerror;

        /// <summary>
        /// Represents the object for internal sync lock operations
        /// </summary>
        private readonly object _syncroot = new object();

        /// <summary>
        /// Represents the periodic timer for maintenance routines
        /// </summary>
        private readonly Timer _periodictimer;

        /// <summary>
        /// Represents an explicit descriptive tag assigned to the adapter
        /// </summary>
        private string _tagassigned;

        /// <summary>
        /// Represents an explicit notification hook that is called whenever a periodic tick occurs
        /// </summary>
        private EventHandler _tick;

        /// <summary>
        /// Represents a disposed condition
        /// </summary>
        private bool _wasdisposed;

        /// <summary>
        /// Gets a <see cref="CubeNetACL"/> that represents the access control list for the <see cref="NetworkAdapter"/>
        /// </summary>
        public CubeNetACL ACL { get; }

        /// <summary>
        /// Gets an enumeration for the active <see cref="IMessageContext"/> instances that the <see cref="NetworkAdapter"/> is tracking
        /// </summary>
        public IEnumerable<IMessageContext> ActiveContexts
        {
            get
            {
                return GetActiveContexts();
            }
        }

        /// <summary>
        /// Gets the <see cref="IAuthenticationManager"/> that is being used by the <see cref="NetworkAdapter"/> to manage sessions and authentication for incoming messages onto the adapter
        /// </summary>
        protected virtual IAuthenticationManager AuthMgr
        {
            get
            {
                return _authmgr.Value;
            }
        }

        /// <summary>
        /// Gets the <see cref="IConnectionManager"/> instance that is being used by the <see cref="NetworkAdapter"/>
        /// </summary>
        protected virtual IConnectionManager CM { get { return null; } }

        /// <summary>
        /// Gets an enumeration of the <see cref="IConnector"/> instances on the <see cref="NetworkAdapter"/>
        /// </summary>
        public abstract IEnumerable<IConnector> Connections { get; }

        /// <summary>
        /// Gets an enumerable representation of the <see cref="NetworkRoutingTable"/> on the <see cref="NetworkAdapter"/> 
        /// </summary>
        public IEnumerable<ILogicalDestination> Entries
        {
            get
            {
                return NRT.Entries;
            }
        }

        /// <summary>
        /// Gets a value that uniquely represents this <see cref="NetworkAdapter"/> instance for the current process
        /// </summary>
        public int ID
        {
            get; }

        /// <summary>
        /// Gets the <see cref="NetworkRoutingTable"/> for incoming message processing
        /// </summary>
        internal NetworkRoutingTable NRT
        {
            get
            {
                return _addressmap.Value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="IConnector"/> instances in <see cref="NetworkAdapter.Connections"/> is actually accepting data or if there is a connection in progress
        /// </summary>
        protected abstract bool IsConnectionPending { get; }

        /// <summary>
        /// Gets an enumeration of physical endpoints being used for send and / or receive operations on the <see cref="NetworkAdapter"/>
        /// </summary>
        public virtual IEnumerable<string> PhysicalEndpoints
        {
            get
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="ISecurityProvider"/> for signing messages originating from this adapter.  If not explicitly
        /// specified this property will return the global <see cref="NetworkAddressManager.Security"/> instance
        /// </summary>
        public ISecurityProvider Security
        {
            get
            {
                // Falls back to the global provider whenever no explicit one was assigned.
                return _explicitsecurity ?? NetworkAddressManager.Security;
            }
            set
            {
                QueueEvent(new SecurityEvent(value)).WaitAndValidate();
            }
        }

        /// <summary>
        /// Gets the object for internal sync lock operations
        /// </summary>
        protected object SyncRoot
        {
            get
            {
                return _syncroot;
            }
        }

        /// <summary>
        /// Gets a representation of the local network address
        /// </summary>
        public abstract NetworkAddress LocalAddress { get; set; }

        /// <summary>
        /// Gets or sets the tag designator for descriptive purposes of the adapter
        /// </summary>
        public string Tag
        {
            // Without an assigned tag, the process-unique ID is used, so Tag is never null.
            get { return _tagassigned ?? ID.ToString(); }
            set { _tagassigned = value; }
        }

        /// <summary>
        /// Gets the network name for the CUBE.NET domain that the instance exists on
        /// </summary>
        public abstract string NetworkName { get; set; }

        /// <summary>
        /// Occurs whenever connection information contained on the instance has changed
        /// </summary>
        public event EventHandler ConnectionChange
        {
            add
            {
                lock (_syncroot)
                {
                    _connectionchange += value;
                }
            }
            remove
            {
                lock (_syncroot)
                {
                    _connectionchange -= value;
                }
            }
        }

        /// <summary>
        /// Occurs whenever routing information contained on the instance has changed
        /// </summary>
        public event EventHandler RoutingChange
        {
            add
            {
                lock (_syncroot)
                {
                    _routingchange += value;
                }
            }
            remove
            {
                lock (_syncroot)
                {
                    _routingchange -= value;
                }
            }
        }

        /// <summary>
        /// Occurs whenever a periodic timer event evolves
        /// </summary>
        public event EventHandler Tick
        {
            add
            {
                lock (_syncroot)
                {
                    _tick += value;
                }
            }
            remove
            {
                lock (_syncroot)
                {
                    _tick -= value;
                }
            }
        }

        /// <summary>
        /// Initializes new necessary local resources for the instance
        /// </summary>
        public NetworkAdapter()
        {
            ID = ObjectNumberFactory.GetNextID();
            ACL = new CubeNetACL();

            _stopwaiters = new WaitableEventQueue<WaitableEvent>();
            _readywaiters = new WaitableEventQueue<WaitableEvent>();

            // Creation is lazy because LocalAddress is abstract and supplied by the derived class,
            // which is not yet constructed when this constructor runs.
            _addressmap = new Lazy<NetworkRoutingTable>(ValidateNetworkRoutingTable);
            _authmgr = new Lazy<IAuthenticationManager>(ValidateAuthenticationManager);
            _routewaiters = new HashSet<MessageContext>();
            _contexts = new HashSet<MessageContext>();

            AddHandler<BindEvent>(ProcessBind);
            AddHandler<StartEvent>(ProcessStart);
            AddHandler<SecurityEvent>(ProcessSecurity);
            AddHandler<DispatchEvent>(ProcessDispatch);
            AddHandler<AdapterBindingQueryEvent>(ProcessAdapterBindingQuery);
            AddHandler<MessageContext>(ProcessContext);
            AddHandler<RoutingEvent>(ProcessRouting);
            AddHandler<DiscardEvent>(ProcessDiscard);
            AddHandler<ReportEvent>(ProcessReport);
            AddHandler<TickEvent>(ProcessTick);
            AddHandler<StopEvent>(ProcessStop);
            AddHandler<StoppedEvent>(ProcessStopped);

            // The timer is created with no due time, so no tick fires until ScheduleTick(true)
            // arms it on entering Ready; each tick only queues a TickEvent so OnTick runs on the
            // state machine rather than on a timer thread.
            _periodictimer = new Timer(e =>
            {
                QueueEvent(new TickEvent());
            });
        }

        /// <summary>
        /// Gets a value indicating whether to show the event queue state machine events
        /// </summary>
        protected override bool ShowEvents
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(NetworkAdapterEventsTraceFlag));
            }
        }

        /// <summary>
        /// Gets a value indicating whether to show the state machine state change events
        /// </summary>
        protected override bool ShowState
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(NetworkAdapterStateTraceFlag));
            }
        }

        /// <summary>
        /// Gets a value indicating whether to show verbose details during execution
        /// </summary>
        protected bool ShowVerbose
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(NetworkAdapterVerboseTraceFlag));
            }
        }

        /// <summary>
        /// Gets a value indicating whether to show usually warnings during execution
        /// </summary>
        protected bool ShowWarnings
        {
            get
            {
                return ShowVerbose ? true : ClassTrace.IsTraceEnabled(typeof(NetworkAdapterWarningsTraceFlag));
            }
        }

        /// <summary>
        /// Gets a value indicating whether to show input and output operations during execution
        /// </summary>
        protected bool ShowIO
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(NetworkAdapterIOTraceFlag));
            }
        }

        /// <summary>
        /// Gets a value indicating whether to show connection events on the <see cref="NetworkAdapter"/>
        /// </summary>
        protected bool ShowConnection
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(NetworkAdapterConnectionTraceFlag));
            }
        }

        /// <summary>
        /// Gets a value indicating whether to show bind events at this adapter
        /// </summary>
        protected bool ShowBind
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(NetworkAdapterBindTraceFlag));
            }
        }

        /// <summary>
        /// Gets a value indicating whether to show discard events on the <see cref="NetworkAdapter"/>
        /// </summary>
        protected bool ShowDiscarded
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(NetworkAdapterDiscardedTraceFlag));
            }
        }

        /// <summary>
        /// Gets a value indicating whether to show cleanup events on the <see cref="NetworkAdapter"/>
        /// </summary>
        protected bool ShowCleanup
        {
            get
            {
                return ShowVerbose;
            }
        }

        /// <summary>
        /// Gets a value indicating whether to show context events on the <see cref="NetworkAdapter"/>
        /// </summary>
        protected bool ShowContext
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(NetworkAdapterContextTraceFlag));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show the out and incoming frame data to the connectors
        /// </summary>
        public bool ShowConnectorFrames { get; set; }

        /// <summary>
        /// Gets a textual representation of the <see cref="NetworkAdapter"/>
        /// </summary>
        /// <returns>A <see cref="String"/> that represents the textual representation of the <see cref="NetworkAdapter"/></returns>
        public override string ToString()
        {
            return GetType().Name + (Tag != null ? "(" + Tag + ")" : null);
        }

        /// <summary>
        /// Posts a warning to the local <see cref="Log"/> device
        /// </summary>
        /// <param name="message">The message to include with the warning</param>
        /// <param name="data">Additional trace data to include with this <see cref="Log"/> entry</param>
        protected void Warning(string message, params object[] data)
        {
            Warning(true, message, data);
        }

        /// <summary>
        /// Gets a value indicating whether to show the specified event on the state machine event queue
        /// </summary>
        /// <param name="e">The reference <see cref="WaitableEvent"/> that is being processed</param>
        /// <returns></returns>
        protected override bool ShouldShowEvent(object e)
        {
            // Tick events are hidden from event tracing since one is queued about every second.
            return !(e is TickEvent);
        }

        /// <summary>
        /// Disposes of system resources for the <see cref="NetworkAdapter"/>
        /// </summary>
        /// <param name="disposing">True, if the instance is being disposed of actively</param>
        protected override void Dispose(bool disposing)
        {
            // The flag must be set before StopEvent is queued so ProcessStopped chooses Final over
            // Initial.
            _wasdisposed = true;
            QueueEvent(new StopEvent());
        }

        /// <summary>
        /// Gets an instance of the requested service interface that the adapter may have
        /// </summary>
        /// <param name="stype">The <see cref="Type"/> of service to retrieve</param>
        /// <returns></returns>
        public virtual object GetService(Type stype)
        {
            if (stype == typeof(INetworkAdapter))
                return this;
            else if (stype == typeof(IConnectionManager))
                return CM;
            else if (stype == typeof(ISecurityProvider))
                return Security;
            else if (stype == typeof(IAuthenticationManager))
                return AuthMgr;
            else
                return null;
        }

        /// <summary>
        /// Unlike Tag, the management label is null when no tag was assigned.
        /// </summary>
        string INetworkManagementNode.Label
        {
            get
            {
                return _tagassigned;
            }
        }

        #region Methods

        /// <summary>
        /// Starts the <see cref="NetworkAdapter"/> and readies it for operation
        /// </summary>
        public void Start()
        {
            QueueEvent(new StartEvent()).Wait();
        }

        /// <summary>
        /// Stops the <see cref="NetworkAdapter"/> and places it into a suspended condition
        /// </summary>
        public void Stop()
        {
            QueueEvent(new StopEvent()).Wait();
        }

        /// <summary>
        /// Binds an <see cref="IMessageProcessor"/> to the <see cref="NetworkAdapter"/> instance
        /// </summary>
        /// <param name="argument">An <see cref="object"/> that represents the source object to bind to the instance</param>
        /// <param name="action">An optional <see cref="BindAction"/> that specifies the purpose of the binding operation</param>
        /// <returns>A reference to the node added to the <see cref="NetworkAdapter"/> instance</returns>
        /// <exception cref="ObjectDisposedException">The instance has already been disposed of</exception>
        /// <exception cref="ArgumentNullException"><paramref name="argument"/> is null</exception>
        /// <exception cref="InvalidCastException"><paramref name="argument"/> is not supported by the node handler on the instance</exception>
        public void Bind(object argument, BindAction action = BindAction.Bind)
        {
            var e = new BindEvent(argument, action);
            // When already on the state machine's own processing, queuing and waiting would block
            // on an event that can only run after the current one finishes, so the handler is
            // called inline instead.
            if (IsProcessing)
                BindHandler(e);
            else
                QueueEvent(e).WaitAndValidate();
        }

        /// <summary>
        /// Asynchronously binds an <see cref="IMessageProcessor"/> to the <see cref="NetworkAdapter"/> instance
        /// </summary>
        /// <param name="argument">An <see cref="object"/> that represents the source object to bind to the instance</param>
        /// <param name="action">An optional <see cref="BindAction"/> that specifies the purpose of the binding operation</param>
        /// <returns>A reference to the node that was added to the <see cref="NetworkAdapter"/> instance</returns>
        /// <exception cref="ObjectDisposedException">The instance has already been disposed of</exception>
        /// <exception cref="ArgumentNullException"><paramref name="argument"/> is null</exception>
        /// <exception cref="InvalidCastException"><paramref name="argument"/> is not supported by the node handler on the instance</exception>
        public Task BindAsync(object argument, BindAction action = BindAction.Bind)
        {
            var e = QueueEvent(new BindEvent(argument, action));
            return e.Task;
        }

        /// <summary>
        /// Dispatches the specified <see cref="Message"/>
        /// </summary>
        /// <param name="message">The <see cref="Message"/> to be sent</param>
        /// <param name="source">The adapter source object that passed the message to the network manager</param>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="ArgumentNullException"><paramref name="message"/> is null</exception>
        /// <exception cref="NetworkAddressUnknownException"><see cref="Message.Recipient"/> is unknown; there is no entry available in the <see cref="NetworkRoutingTable"/></exception>
        public void Dispatch(Message message, object source = null)
        {
            var c = ContextCreate(message, source);
            QueueEvent(c);
        }

        /// <summary>
        /// Gets the enumeration of physical endpoints for conducting I/O through the <see cref="NetworkAdapter"/>
        /// </summary>
        /// <param name="scope">The scope of the request where the enumeration would contain either local or public endpoints</param>
        /// <returns>An enumeration of <see cref="AdapterData"/> corresponding to the adapter bindings</returns>
        public IEnumerable<AdapterData> GetAdapterBindings(BindScope scope)
        {
            var e = new AdapterBindingQueryEvent(scope);
            // Same reentrancy rule as Bind: a query made from inside event processing runs inline,
            // because waiting on a queued event from there could not complete.
            if (IsProcessing)
            {
                ProcessAdapterBindingQuery(e);
                return e.Result;
            }
            else
                return QueueEvent(e).WaitAndValidate().Result;
        }

        /// <summary>
        /// Checks the entry in the routing table
        /// </summary>
        /// <param name="address">The <see cref="NetworkAddress"/> to check</param>
        /// <returns></returns>
        public bool IsRouteAvailable(NetworkAddress address)
        {
            return NRT.GetEntry(address, false)?.IsAvailable ?? false;
        }

        /// <summary>
        /// Returns a value indicating whether the specified <see cref="NetworkAddress"/> is local to this <see cref="INetworkAdapter"/>
        /// </summary>
        /// <param name="lna">The <see cref="NetworkAddress"/> to check</param>
        /// <returns></returns>
        public bool IsLocalAddress(NetworkAddress lna)
        {
            bool retval = false;

            var entry = NRT.GetEntry(lna, false);
            if (entry != null)
                retval = entry.Metric == 0;

            return retval;
        }

        #endregion

        #region Class Definitions

        /// <summary>
        /// Represents the ready state of the state machine
        /// </summary>
        protected sealed class Ready : StateBase
        {

        }

        /// <summary>
        /// Represents the stopping state of the state machine
        /// </summary>
        protected sealed class Stopping : StateBase
        {

        }

        /// <summary>
        /// Represents the base message event handler for state machine events
        /// </summary>
        protected abstract class MessageEvent : EventBase
        {
            /// <summary>
            /// Gets a reference of the <see cref="Message"/> for the event
            /// </summary>
            public Message Message { get; }

            /// <summary>
            /// Initializes a new instance of a state machine event
            /// </summary>
            /// <param name="message">The <see cref="Message"/> that is being processed by the <see cref="NetworkAdapter"/></param>
            public MessageEvent(Message message)
            {
                Message = message;
            }
        }

        /// <summary>
        /// Represents the base state machine event for handling start requests
        /// </summary>
        protected class StartEvent : WaitableEventTaskBase<int>
        {

        }

        /// <summary>
        /// Represents the base state machine event that binds a processor to the adapter
        /// </summary>
        protected class BindEvent : WaitableEventTaskBase<int>
        {
            /// <summary>
            /// Gets the <see cref="BindAction"/> that was requested alongside the message processor
            /// </summary>
            public BindAction Action { get; }

            /// <summary>
            /// Gets the <see cref="IMessageProcessor"/> that was requested to be bound
            /// </summary>
            public object Argument { get; }

            /// <summary>
            /// Initializes a new instance
            /// </summary>
            /// <param name="argument">The <see cref="object"/> to bind</param>
            /// <param name="action">The <see cref="BindAction"/> requested</param>
            public BindEvent(object argument, BindAction action)
            {
                Argument = argument;
                Action = action;
            }
        }

        /// <summary>
        /// Represents the base state machine event that handles requests through the state machine for dispatching a message
        /// </summary>
        protected class DispatchEvent : MessageEvent
        {
            /// <summary>
            /// Gets the source object representing the point of origin
            /// </summary>
            public object Source { get; }

            /// <summary>
            /// Initializes a new instance of the object
            /// </summary>
            /// <param name="message">The <see cref="Message"/> to dispatch</param>
            /// <param name="source">The source of the origination</param>
            public DispatchEvent(Message message, object source) : base(message)
            {
                Source = source;
            }
        }

        /// <summary>
        /// Provides the state machine event for platform discarding of a message
        /// </summary>
        private class DiscardEvent : MessageEvent
        {
            /// <summary>
            /// Gets a reference to the message context that produced the discard
            /// </summary>
            public MessageContext Context { get; }

            /// <summary>
            /// Gets the error that occurred during the discard
            /// </summary>
            public Exception Error { get { return Context.Error; } }

            /// <summary>
            /// Initializes a new instance of the object
            /// </summary>
            /// <param name="context">The <see cref="MessageContext"/> that caused the event</param>
            public DiscardEvent(MessageContext context) : base(context.Message)
            {
                Context = context;
            }
        }

        /// <summary>
        /// Represents the state machine event for responding to a report from a subsystem within the platform
        /// </summary>
        private class ReportEvent : EventBase
        {
            /// <summary>
            /// Gets the subject of the report
            /// </summary>
            public object Subject { get; }

            /// <summary>
            /// Initializes a new instance of the <see cref="ReportEvent"/> class
            /// </summary>
            /// <param name="subject"></param>
            public ReportEvent(object subject)
            {
                Subject = subject;
            }

            public override string ToString()
            {
                return base.ToString() + "(" + Subject?.ToString() + ")";
            }
        }

        /// <summary>
        /// Represents the state machine event for handling a relevant network routing change for queued message contexts waiting for a route
        /// </summary>
        private class RoutingEvent : EventBase
        {
            /// <summary>
            /// Gets a reference to the <see cref="object"/> that raised the event
            /// </summary>
            public object Sender;

            /// <summary>
            /// Initializes a new instance of the object
            /// </summary>
            /// <param name="sender">The <see cref="object"/> that raised the event</param>
            public RoutingEvent(object sender)
            {
                Sender = sender;
            }

            public override string ToString()
            {
                return base.ToString() + "(" + Sender?.ToString() + ")";
            }
        }

        /// <summary>
        /// Represents the state machine event for handling an explicit security provider <see cref="NetworkAdapter.Security"/> assignment
        /// </summary>
        private class SecurityEvent : WaitableEventBase
        {
            /// <summary>
            /// Gets the <see cref="ISecurityProvider"/> that was assigned for the event
            /// </summary>
            public ISecurityProvider Provider { get; }

            /// <summary>
            /// Initializes a new instance of the object
            /// </summary>
            /// <param name="provider">The <see cref="ISecurityProvider"/> that was assigned for the event</param>
            public SecurityEvent(ISecurityProvider provider)
            {
                Provider = provider;
            }
        }

        /// <summary>
        /// Represents the state machine event for querying enabled adapter bindings on the <see cref="NetworkAdapter"/> instance
        /// </summary>
        private class AdapterBindingQueryEvent : WaitableEventBase
        {
            /// <summary>
            /// Gets the <see cref="BindScope"/> that was requested
            /// </summary>
            public BindScope Scope { get; }

            /// <summary>
            /// Gets or sets the result of the event
            /// </summary>
            public IEnumerable<AdapterData> Result;

            /// <summary>
            /// Initializes a new instance of the <see cref="AdapterBindingQueryEvent"/> class
            /// </summary>
            /// <param name="scope"></param>
            public AdapterBindingQueryEvent(BindScope scope)
            {
                Scope = scope;
            }
        }

        /// <summary>
        /// Represents the state machine event for handling a periodic timer tick
        /// </summary>
        private class TickEvent : EventBase
        {
            public TickEvent()
            {

            }
        }

        /// <summary>
        /// Represents the state machine event for handling a shutdown request
        /// </summary>
        private class StopEvent : WaitableEventTaskBase<int>
        {

        }

        /// <summary>
        /// Represents the state machine event for handling shutdown completion
        /// </summary>
        private class StoppedEvent : EventBase
        {
            public StoppedEvent()
            {

            }
        }

        #endregion

        #region State Machine

        /// <summary>
        /// Called whenever the state machine has changed the state
        /// </summary>
        /// <param name="snew">The new state</param>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            if (snew is Ready)
            {
                ComponentRegistry.Instance.Register(this);
                OnEnterReady();
                _readywaiters.Complete();
                ScheduleTick(true);
            }
            else if (snew is Stopping)
            {
                // A derived OnEnterStopping returning false defers StoppedEvent, and with it
                // leaving Stopping, to code outside this file; returning true finishes the stop at
                // once.
                if (OnEnterStopping())
                {
                    QueueEvent(new StoppedEvent());
                }
            }
            else if (snew is Initial)
            {
                _stopwaiters.Complete();
            }
            else if (snew is Final)
            {
                OnEnterFinal();
                // Base disposal is deferred until Final is reached, after shutdown has run on the
                // state machine.
                base.Dispose(true);
            }
        }

        /// <summary>
        /// Initializes the instance if necessary
        /// </summary>
        private void InitializeIf()
        {
            // The first Start or Bind moves Initial to Ready; a later call while Ready leaves the
            // state alone.
            if (State is Initial)
                SetState(new Ready());
        }

        /// <summary>
        /// Called when entering the ready state for core processing
        /// </summary>
        protected virtual void OnEnterReady()
        {

        }

        /// <summary>
        /// Called when entering the stopping state for cleanup activities
        /// </summary>
        protected virtual bool OnEnterStopping()
        {
            return true;
        }

        /// <summary>
        /// Called whenever the state machine has exited the state
        /// </summary>
        /// <param name="sold">The old state</param>
        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);

            if (sold is Ready)
            {
                ScheduleTick(false);
            }
        }

        /// <summary>
        /// Called whenever the state machine enters the final state
        /// </summary>
        protected virtual void OnEnterFinal()
        {
            _periodictimer.Dispose();

            ComponentRegistry.Instance.UnRegister(this);

            // Anyone still waiting for Ready is released with ObjectDisposedException, since Ready
            // can no longer be reached.
            _readywaiters.Complete(new ObjectDisposedException(GetType().Name));
            _stopwaiters.Complete();

            // Checking IsValueCreated avoids building an authentication manager just to dispose
            // it.
            if (_authmgr.IsValueCreated)
                _authmgr.Value.Dispose();
        }

        /// <summary>
        /// Processes a start request on the state machine
        /// </summary>
        /// <param name="e">The <see cref="StartEvent"/> that occurred</param>
        private void ProcessStart(StartEvent e)
        {
            bool queued = false;
            Exception error = null;

            try
            {
                InitializeIf();

                // Validation
                if (!(State is Ready))
                    throw new InvalidOperationException($"E4852-14: cannot start in state [{State}].");
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (!queued)
                e.Complete(error);
        }

        /// <summary>
        /// Processes a bind request on the state machine
        /// </summary>
        /// <param name="e">The <see cref="BindEvent"/> that occurred</param>
        private void ProcessBind(BindEvent e)
        {
            bool queued = false;
            Exception error = null;

            try
            {
                InitializeIf();

                if (State is Ready)
                    queued = BindHandler(e);
                else
                    throw new InvalidOperationException("E4033-10: network adapter is not ready.");
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (ShowBind)
                Log.Create(error == null ? LogSeverity.information : LogSeverity.warning)
                    .WithHeader("[{0,-30}] M4032-08: bind ({1,-10}: {2})", this, e.Action, e.Argument)
                    .Submit();

            if (!queued)
                e.Complete(error);
        }

        /// <summary>
        /// Processes a security change request on the instance
        /// </summary>
        /// <param name="e">The <see cref="SecurityEvent"/> that occurred</param>
        private void ProcessSecurity(SecurityEvent e)
        {
            Exception error = null;

            try
            {
                // The security provider can only be changed while Initial, before Start; a null
                // provider is accepted but leaves the current choice unchanged.
                if (State is Initial)
                {
                    if (e.Provider != null)
                    {
                        if (_explicitsecurity != e.Provider)
                        {
                            _explicitsecurity = e.Provider;

                            Trace(ShowVerbose, $"M4074-03: using custom security [{_explicitsecurity}].");
                        }
                    }
                }
                else
                    throw new InvalidOperationException($"E4049-07: security cannot be assigned in state [{State}].");
            }
            catch (Exception ex)
            {
                error = ex;
            }

            e.Complete(error);
        }

        /// <summary>
        /// Processes a discard on the instance
        /// </summary>
        /// <param name="e">The <see cref="DiscardEvent"/> that occurred</param>
        private void ProcessDiscard(DiscardEvent e)
        {
            ContextDiscard(e.Context);
        }

        /// <summary>
        /// Processes a dispatch request queued as an event, the same way as <see cref="Dispatch"/>
        /// </summary>
        /// <param name="e">The <see cref="DispatchEvent"/> that occurred</param>
        private void ProcessDispatch(DispatchEvent e)
        {
            ProcessContext(ContextCreate(e.Message, e.Source));
        }

        /// <summary>
        /// Processes a context activation request on the instance
        /// </summary>
        /// <param name="context">The <see cref="MessageContext"/> to process</param>
        private void ProcessContext(MessageContext context)
        {
            try
            {
                ContextRun(context);
            }
            catch (Exception ex)
            {
                Warning(ShowWarnings,
                    $"W4028-08: CUBE.NET message context [{context}] processing error [{ex.GetType().Name}]:", ex);

                // The context is failed and re-queued so it reaches the discard path instead of
                // being lost.
                context.SetFailed(ex, ServiceStatusCode.Successful);
                QueueEvent(context);
            }
        }

        /// <summary>
        /// Processes a report from a subsystem on the instance
        /// </summary>
        /// <param name="e">The <see cref="ReportEvent"/> that occurred</param>
        private void ProcessReport(ReportEvent e)
        {
            try
            {
                // Only LogicalEntry subjects are accepted and turned into routing events; anything
                // else is logged and dropped.
                if (e.Subject is LogicalEntry)
                    QueueEvent(new RoutingEvent(e.Subject));
                else
                    throw new NotSupportedException($"E3987-06: report argument [{e.Subject}] was not accepted.");
            }
            catch (Exception ex)
            {
                Warning("W3987-07: report processing error:", ex);
            }
        }

        /// <summary>
        /// Processes a routing change event on the instance
        /// </summary>
        /// <param name="e">The <see cref="RoutingEvent"/> that occurred</param>
        private void ProcessRouting(RoutingEvent e)
        {
            try
            {
                // Only an available entry can release messages waiting for a route; any routing
                // change still notifies RoutingChange subscribers.
                if (e.Sender is LogicalEntry entry && entry.IsAvailable)
                    ContextRouteWaitersSatisfy(entry);

                _routingchange?.Invoke(this, null);
            }
            catch (Exception ex)
            {
                Warning("W3987-09: routing change handler error:\n" + ex.ToSummaryString(), ex);
            }
        }

        /// <summary>
        /// Processes an adapter binding query request on the instance
        /// </summary>
        /// <param name="e">The <see cref="AdapterBindingQueryEvent"/> that occurred</param>
        private void ProcessAdapterBindingQuery(AdapterBindingQueryEvent e)
        {
            Exception error = null;

            try
            {
                e.Result = AdapterBindingQuery(e.Scope).ToList();
            }
            catch (Exception ex)
            {
                error = ex;
            }

            e.Complete(error);
        }

        /// <summary>
        /// Processes a periodic tick event on the instance
        /// </summary>
        /// <param name="e">The <see cref="TickEvent"/> that occurred</param>
        private void ProcessTick(TickEvent e)
        {
            try
            {
                OnTick();
                _tickerror = null;
            }
            catch (Exception ex)
            {
                // The warning is forced only for the first error of a run of failing ticks; while
                // _tickerror stays set, repeats are not forced, and a successful tick clears it.
                Warning(
                    _tickerror == null,
                    $"W4072-05: adapter tick error [{ex.GetType().Name}]:", ex);

                _tickerror = ex;
            }
            finally
            {
                // Re-arming in finally keeps maintenance alive even after OnTick throws; without
                // it a single failing tick would stop route expiry and route-wait timeouts for
                // good.
                ScheduleTick(true);
            }
        }

        /// <summary>
        /// Processes a stop request on the instance
        /// </summary>
        /// <param name="e">The <see cref="StopEvent{}"/> that occurred</param>
        private void ProcessStop(StopEvent e)
        {
            bool queued = false;

            try
            {
                // Stopping an adapter that never started goes straight to Final, skipping the
                // Stopping cleanup.
                if (State is Initial)
                    SetState(new Final());
                else if (State is Ready)
                {
                    // The stop event is parked in _stopwaiters and only completed when the machine
                    // re-enters Initial (or Final), so Stop() blocks until shutdown has actually
                    // finished.
                    queued = _stopwaiters.Enqueue(e);
                    SetState(new Stopping());
                }
                else if (State is Stopping)
                {
                    // A second stop while already stopping joins the same waiter queue instead of
                    // starting another shutdown.
                    queued = _stopwaiters.Enqueue(e);
                }
                else
                    ReportUnhandledEvent(e);
            }
            catch (Exception ex)
            {
                Warning(
                    $"W4072-06: stop exception in state [{State}], ignored:", ex);
            }

            // Events not parked in the waiter queue, including those hitting an exception, are
            // completed here so callers of Stop() never hang.
            if (!queued)
                e.Complete();
        }

        /// <summary>
        /// Processes a stop completion event on the instance
        /// </summary>
        /// <param name="e">The <see cref="StoppedEvent"/> that occurred</param>
        private void ProcessStopped(StoppedEvent e)
        {
            if (State is Stopping)
            {
                // Only a disposed adapter goes to Final; a plain Stop returns to Initial so the
                // adapter can be started again.
                if (_wasdisposed)
                    SetState(new Final());
                else
                    SetState(new Initial());
            }
            else
                ReportUnhandledEvent(e);
        }

        /// <summary>
        /// Called to validate the physical network address of the <see cref="NetworkAdapter"/>
        /// </summary>
        /// <param name="address">The <see cref="NetworkAddress"/> to validate</param>
        /// <returns>The address provided</returns>
        /// <exception cref="FormatException"><paramref name="address"/> is not supported by the implementation</exception>
        private NetworkAddress ValidateAddress(NetworkAddress address)
        {
            return NetworkAddressManager.ValidateAddress(address);
        }

        /// <summary>
        /// Called to validate the need to create a new instance of a network routing table
        /// </summary>
        /// <returns>The <see cref="NetworkRoutingTable"/> instance</returns>
        private NetworkRoutingTable ValidateNetworkRoutingTable()
        {
            NetworkRoutingTable retval;

            retval = new NetworkRoutingTable(LocalAddress);
            // Route changes reported by the table arrive on the caller's thread and are marshalled
            // onto the state machine as RoutingEvents.
            retval.Reported += OnRoutingChanged;

            return retval;
        }

        /// <summary>
        /// Called to validate the need to create a new instance of an authentication manager
        /// </summary>
        /// <returns></returns>
        private IAuthenticationManager ValidateAuthenticationManager()
        {
            return new Services.AuthenticationManager(this);
        }

        /// <summary>
        /// Called to process a bind request
        /// </summary>
        /// <param name="e">The <see cref="BindEvent"/> to process</param>
        protected virtual bool BindHandler(BindEvent e)
        {
            object argument = e.Argument;
            BindAction action = e.Action;

            if (argument is INetworkNode node)
            {
                switch (action)
                {
                    case BindAction.Bind:
                        // GetEntry with true creates the entry if missing; AddRoute returning
                        // false means the same local route already exists, which is reported as a
                        // duplicate binding.
                        if (NRT.GetEntry(node.Address, true).AddRoute(new LocalNodeRoute(this, node)))
                            Trace(ShowVerbose, $"M3968-01: node {node.Address} added [{node}].");
                        else
                            throw new BindingExistsException(
                                $"E4028-02: binding request for [{node}] was not accepted.");

                        break;

                    case BindAction.Unbind:
                        // Unbinding an address with no entry, or a route not present, is silently
                        // accepted rather than treated as an error.
                        if (NRT.GetEntry(node.Address, false)?.RemoveRoute(new LocalNodeRoute(this, node)) ?? false)
                            Trace(ShowVerbose, $"M3977-04: node [{node}] removed.");

                        break;

                    default:
                        throw new NotSupportedException(
                            $"E3965-02: bind action [{action}] was not supported on [{node}].");
                }
            }
            else
                throw new NotSupportedException($"E3965-03: bind action [{action}] argument [{argument}] was not accepted.");

            // Returning false means the bind event is completed right away by ProcessBind; an
            // override returning true takes over completing the event itself.
            return false;
        }

        private void OnRoutingChanged(object sender, EventArgs e)
        {
            QueueEvent(new RoutingEvent(sender));
        }

        /// <summary>
        /// Creates a new context object for a message arriving onto the <see cref="NetworkAdapter"/>
        /// </summary>
        /// <param name="message">The <see cref="Message"/> that is being processed</param>
        /// <param name="source"></param>
        /// <returns>The <see cref="MessageContext"/></returns>
        private MessageContext ContextCreate(Message message, object source)
        {
            var retval = new MessageContext(this, message, source);
            // _contexts is locked because contexts are created from any caller's thread, not only
            // on the state machine.
            lock (_contexts)
            {
                Trace(ShowContext, $"M4032-09: aaaaa {retval}");
                _contexts.Add(retval);
            }

            return retval;
        }

        /// <summary>
        /// Executes the <see cref="MessageContext"/> state machine
        /// </summary>
        /// <param name="context">The <see cref="MessageContext"/> to run against the <see cref="NetworkAdapter"/> policy <see cref="MPPipeline"/></param>
        private void ContextRun(MessageContext context)
        {
            // A context is run repeatedly while each step finishes synchronously; steps that hand
            // off to a thread, timer or callback return false and re-queue the context when done.
            bool recycle;

            do
            {
                recycle = false;

                Trace(ShowContext, $"M4032-09: ^^^^^ {context} ...");

                if (context.State == MPState.Convey)
                {
                    var message = context.Message;
                    var route = context.Route;

                    // Capture
                    NetworkDiagnosticMonitor.Report(this, message);

                    Trace(ShowIO, LogSeverity.information,
                        $"M4028-13: <---- ({message.Sender.ToPrintableString().PadRight(12)} => {message.Recipient.ToPrintableString().PadRight(12)}) {(message.RequestTimestamp == default ? "Q" : "R")}{(message.AuthenticationData != null ? "A" : " ")} {message.Hop} {message.Timestamp.Ticks % 10000:D4} {message.ToString().PadRight(48)} [{route}] ...");
                }

                var mpaction = context.Run();

                Trace(ShowContext, $"M4044-03: ===== {context.ToString().PadRight(70)} ====> {mpaction} ...");

                switch (mpaction)
                {
                    case MPAction.Continue:
                        recycle = true;
                        break;

                    case MPAction.Register:
                        recycle = ContextRegister(context);
                        break;

                    case MPAction.RecipientWait:
                        ContextRouteWait(context);
                        break;

                    case MPAction.RouteWait:
                        ContextRouteWait(context);
                        break;

                    case MPAction.Authenticate:
                        ContextAuthentication(context);
                        break;

                    case MPAction.MessageWait:
                        ContextMessageWait(context);
                        break;

                    case MPAction.MessageToRoute:
                        recycle = ContextToRoute(context);
                        break;

                    case MPAction.MessageToNode:
                        recycle = ContextToNode(context);
                        break;

                    case MPAction.SendToConnector:
                        ContextToConnector(context);
                        break;

                    case MPAction.Discard:
                        QueueEvent(new DiscardEvent(context));
                        break;

                    case MPAction.Close:
                        ContextClose(context);
                        break;

                    default:
                        context.SetFailed(
                            new NotSupportedException(
                                $"E4044-04: context action [{mpaction}] was not accepted."), ServiceStatusCode.Successful);

                        QueueEvent(new DiscardEvent(context));
                        break;
                }
            } while (recycle);
        }

        /// <summary>
        /// async void: the failure is recorded on the context and, like the success path, the
        /// context is re-queued here.
        /// </summary>
        private async void ContextAuthentication(MessageContext context)
        {
            try
            {
                await context.AuthenticationWait();

                QueueEvent(context);
            }
            catch (Exception ex)
            {
                context.SetFailed(ex, ServiceStatusCode.Successful);
                QueueEvent(context);
            }
        }

        /// <summary>
        /// Determines sender information for the message context being processed
        /// </summary>
        /// <param name="context">The <see cref="MessageContext"/> to process</param>
        private bool ContextRegister(MessageContext context)
        {
            var message = context.Message;

            try
            {
                // Shove the timestamp, if not already set
                message.Timestamp = message.Timestamp == default ? TimestampFactory.GetNextTimestamp() : message.Timestamp;

                // Basic address transformation and validation
                var sender = ValidateAddress(message.Sender);

                // Build and route management
                LogicalEntry entry;

                // A message that arrived from a remote adapter teaches the table a route back to
                // its sender, one hop further than the message has travelled, e.g. Hop 2 gives a
                // route metric of 3.
                if (context.Origin is NetworkAddress origin)
                {
                    entry = NRT.GetEntry(sender, true);
                    entry.AddRoute(new RemoteAdapterRoute(origin, message.Hop + 1));
                }
                else
                {
                    entry = NRT.GetEntry(sender, false);
                    if (entry == null)
                    {
                        // Special case, "special delivery" for network management responses (only)
                        // Such messages are considered to be destined "for the logical adapter itself"
                        if (message is TransmissionStatusMessage statusMessage)
                            entry = NRT.GetEntry(LocalAddress, true);
                        else
                            throw new NetworkAddressUnknownException(
                                $"E4006-02: message sender {sender} route unavailable.");
                    }
                }

                context.AssignSender(entry);

                ContextRecipient(context);
            }
            catch (Exception ex)
            {
                context.SetFailed(ex, ServiceStatusCode.Successful);
            }

            // Always recycles: on failure the context is marked failed and the next Run takes it
            // to the failure path.
            return true;
        }

        /// <summary>
        /// Processes the recipient to send the <see cref="MessageContext"/> to
        /// </summary>
        /// <param name="context">The <see cref="MessageContext"/> being processed</param>
        /// <exception cref="NetworkAddressUnknownException"></exception>
        private void ContextRecipient(MessageContext context)
        {
            var recipient = ValidateAddress(context.Message.Recipient);

            // Lookup route for recipient
            var entry = NRT.GetEntry(recipient, false);
            if (entry != null)
            {
                context.AssignRecipient(entry);
            }
            else
            {
                // It is legal for a route to be unavailable if the IConnection instances are waiting to be established
                if (IsConnectionPending)
                    context.SetRecipientPending();
                else
                    throw new RouteUnavailableException($"E4046-08: CUBE destination {recipient.ToPrintableString()} route unavailable.");
            }
        }

        /// <summary>
        /// Waits on a route to become available for message delivery
        /// </summary>
        /// <param name="context">The <see cref="MessageContext"/> that is waiting on a route to become available</param>
        private void ContextRouteWait(MessageContext context)
        {
            _routewaiters.Add(context);
        }

        /// <summary>
        /// Processes enqueued <see cref="MessageContext"/> instances that are waiting on <see cref="RoutingEvent"/> state machine events
        /// </summary>
        /// <param name="entry">The <see cref="LogicalEntry"/> that was changed or added</param>
        private void ContextRouteWaitersSatisfy(LogicalEntry entry)
        {
            var address = entry.DestinationAddress;

            // ToList snapshots the matches because satisfied contexts are removed from
            // _routewaiters inside the loop.
            foreach (var context in _routewaiters.Where(c => c.RecipientAddress == address).ToList())
            {
                bool queued = false;

                // Contexts in any other state stay parked in _routewaiters; RecipientWait contexts
                // first get the newly known entry as recipient.
                switch (context.State)
                {
                    case MPState.RecipientWait:
                        context.AssignRecipient(entry);
                        queued = true;
                        break;

                    case MPState.Routing:
                        queued = true;
                        break;
                }

                if (queued)
                {
                    _routewaiters.Remove(context);
                    QueueEvent(context);
                }
            }
        }

        /// <summary>
        /// Sets the message ready state on the context
        /// </summary>
        /// <param name="context">The context</param>
        private void ContextMessageWait(MessageContext context)
        {
            // Non-relay messages get no writing-completed callback here, so nothing re-queues them
            // from this step.
            if (context.Message is RelayMessage relayed)
            {
                relayed.Body.EnableSpooling();
                relayed.Body.OnWritingCompleted += (sender, args) =>
                {
                    context.SetMessageReady();
                    QueueEvent(context);
                };
            }
        }

        /// <summary>
        /// Sends a <see cref="MessageContext"/> to a node for asynchronous processing
        /// </summary>
        /// <param name="context">The <see cref="MessageContext"/> to process</param>
        private bool ContextToNode(MessageContext context)
        {
            // Node work runs on the thread pool so a slow or blocking node does not stall the
            // state machine; the context is re-queued when the node finishes.
            ThreadPool.QueueUserWorkItem(ContextToNodeWork, context);

            return false;
        }

        private async void ContextToNodeWork(object argument)
        {
            var context = (MessageContext)argument;

            var message = context.Message;
            var node = context.Node;

            try
            {
                if (node is INetworkNodeAsync asyncNode)
                {
                    var messages = await asyncNode.TransactAsync(message);

                    // Replies produced by the node are dispatched as new messages with their own
                    // contexts.
                    foreach (var m in messages)
                        Dispatch(m);
                }
                else
                {
                    var messages = node.Transact(message);

                    foreach (var m in messages)
                        Dispatch(m);
                }

                context.SetCompleted();
            }
            catch (Exception ex)
            {
                ex = ex.PruneToSignificant();

                Warning(ShowWarnings,
                    $"W4744-22: CUBE network ADAPTER node [{node}] context failed [{ex.GetType().Name}]:", ex);

                context.SetFailed(ex, ServiceStatusCode.Successful);
            }

            QueueEvent(context);
        }

        /// <summary>
        /// Attempts to raise a connection for a particular route through the connection manager
        /// </summary>
        /// <param name="context">The <see cref="MessageContext"/> being processed</param>
        private bool ContextToRoute(MessageContext context)
        {
            var connection = CM?.Select(context.Route.AdapterAddress);
            if (connection != null)
                context.AssignConnector(connection);
            else
                context.SetFailed(
                    new ConnectorUnavailableException($"R4033-02: connector for {context.Route.AdapterAddress} unavailable."), ServiceStatusCode.Successful);

            // Always recycles so the next Run either proceeds with the assigned connector or
            // handles the recorded failure.
            return true;
        }

        /// <summary>
        /// Sends a <see cref="MessageContext"/> to a connector to relay
        /// </summary>
        /// <param name="context">The <see cref="MessageContext"/> to send</param>
        private async void ContextToConnector(MessageContext context)
        {
            try
            {
                // The connector send is awaited off the state machine; success or failure, the
                // context is always re-queued.
                await context.Connector.Dispatch(context.Message);

                context.SetCompleted();
            }
            catch (Exception ex)
            {
                context.SetFailed(ex, ServiceStatusCode.Successful);
            }

            QueueEvent(context);
        }

        /// <summary>
        /// Discards a <see cref="MessageContext"/> that could not be successfully processed by the <see cref="NetworkAdapter"/>
        /// </summary>
        /// <param name="context">The <see cref="MessageContext"/> to discard</param>
        private void ContextDiscard(MessageContext context)
        {
            Message response = null;

            var request = context.Message;

            bool isStatus = IsStatusResponse(request);
            bool isSenderUp = context.Sender?.IsAvailable ?? false;

            // Do not return responses or response messages with error indications
            if (!isStatus && isSenderUp)
            {
                if (context.FailedInState == MPState.Execute)
                {
                    var serviceStatus = context.ServiceStatus;
                    // A failure during execution always reports an error: a status still at
                    // Successful becomes RequestFailed.
                    serviceStatus = serviceStatus == ServiceStatusCode.Successful ? ServiceStatusCode.RequestFailed : serviceStatus;

                    response = new ServiceStatusMessage()
                    {
                        StatusCode = serviceStatus,
                        ErrorMessage = context.Error?.Message
                    };
                }
                else
                {
                    var statusCode = TranslateExceptionToTransmissionStatusCode(context.Error);

                    Warning(ShowWarnings,
                        $"M5097-06: CUBE context [{context}] transmission failed ({context.State}, {statusCode}):",
                        context.Error);

                    new PerformanceEvent("CUBE.Network.Transmission.Error",
                        "CUBE.Network.Transmission.Error." + statusCode).Dispose();

                    response = new TransmissionStatusMessage()
                    {
                        StatusCode = statusCode,
                        ReasonText = context.Error?.Message,
                    };
                }
            }

            if (response != null)
            {
                // The reply swaps sender and recipient and carries the request timestamp so the
                // originator can match it to its request.
                response.Sender = request.Recipient;
                response.Recipient = request.Sender;
                response.RequestTimestamp = request.Timestamp;

                Warning(ShowDiscarded,
                    $"W3988-05: CUBE context [{context}]{(context.Error != null ? $" error [{context.Error.GetType().Name}]" : "")}\n discarding in state [{context.FailedInState}] with indication [{response}]:",
                    context.Error);

                Dispatch(response);
            }
            else
            {
                Warning(ShowDiscarded,
                    $"W3988-65: CUBE context [{context}] discarded silently in state [{context.FailedInState}]{(context.Error != null ? $" error [{context.Error.GetType().Name}]" : "")}:",
                    context.Error);
            }

            ContextClose(context);
        }

        /// <summary>
        /// Translates a platform fault exception into an appropriate network status code for transmission to a remote node
        /// </summary>
        /// <param name="error">The <see cref="Exception"/> that occurred</param>
        /// <returns>The corresponding <see cref="TransmissionStatusCode"/></returns>
        private TransmissionStatusCode TranslateExceptionToTransmissionStatusCode(Exception error)
        {
            TransmissionStatusCode retval;

            // Exceptions outside the two recognised types all map to UnspecifiedFailure.
            if (error is RouteUnavailableException)
            {
                Warning("E5244-01: CUBE adapter route unavailable: " + error.Message, error, Log.GetStackTrace());
                retval = TransmissionStatusCode.RouteUnavailable;
            }
            else if (error is NotSupportedException)
            {
                Warning("W5239-05: CUBE adapter unsupported:", error, Log.GetStackTrace());
                retval = TransmissionStatusCode.RequestNotSupported;
            }
            else
                retval = TransmissionStatusCode.UnspecifiedFailure;

            return retval;
        }

        /// <summary>
        /// Closes the context without taking any action on the message being processed
        /// </summary>
        /// <param name="context">The context</param>
        private void ContextClose(MessageContext context)
        {
            lock (_contexts)
            {
                if (_contexts.Remove(context))
                    Trace(ShowContext, $"M4044-05: uuuuu {context}");
            }

            context.Dispose();
        }

        /// <summary>
        /// Returns a value indicating whether the <see cref="Message"/> is a response class status message
        /// </summary>
        /// <param name="message">The message to check</param>
        /// <returns>A <see cref="Boolean"/> that signifies the response</returns>
        private bool IsStatusResponse(Message message)
        {
            return message.IsResponse && (message is TransmissionStatusMessage || message is ServiceStatusMessage);
        }

        /// <summary>
        /// Sends back a <see cref="TransmissionStatusMessage"/> back to the sender further down in the processing pipeline
        /// </summary>
        /// <param name="original">The original <see cref="Message"/> being replied to</param>
        /// <param name="code">Defines the indication to send back associated with the event that had occurred</param>
        /// <param name="reasontext">A reason that explains the context of the status being emitted</param>
        private void SendTransmissionStatus(Message original, TransmissionStatusCode code, string reasontext = null)
        {
            var response = NetworkMessageFactory.CreateTransmissionStatusMessage(this, original, code, reasontext);

            Dispatch(response);
        }

        /// <summary>
        /// Called to determine what the bindings are and the corresponding scope for those bindings
        /// </summary>
        /// <param name="scope">The scope requested</param>
        /// <returns>An enumeration of <see cref="AdapterData"/></returns>
        protected virtual IEnumerable<AdapterData> AdapterBindingQuery(BindScope scope)
        {
            var endpoints = new OrderedSet<string>();

            switch (scope)
            {
                case BindScope.Local:
                    endpoints.AddRange(GetListenerEndpoints());
                    break;

                case BindScope.Default:
                case BindScope.Public:
                case BindScope.Publication:
                    endpoints.AddRange(GetPublicEndpoints());
                    break;

                default:
                    throw new NotSupportedException($"R4029-03: adapter binding scope {scope} was not supported.");
            }

            // By default, the logical LNA is considered part of the endpoints
            yield return new AdapterData
            {
                AdapterAddress = LocalAddress,
                PhysicalEndpoints = endpoints.ToList(),
                NetworkName = LocalAddress.NetworkName,
                IsLocal = true
            };
        }

        /// <summary>
        /// Gets an enumeration of the listener endpoints on the adapter
        /// </summary>
        /// <returns>An enumeration of <see cref="String"/> that represents the local endpoints on the logical adapter</returns>
        protected virtual IEnumerable<string> GetListenerEndpoints()
        {
            yield break;
        }

        /// <summary>
        /// Gets an enumeration of the public endpoints on the adapter
        /// </summary>
        /// <returns>An enumeration of <see cref="String"/> that represents the public endpoints for the logical adapter</returns>
        protected virtual IEnumerable<string> GetPublicEndpoints()
        {
            yield break;
        }

        /// <summary>
        /// Called when the <see cref="TickEvent"/> occurs
        /// </summary>
        protected virtual void OnTick()
        {
            var now = DateTime.UtcNow;

            List<MessageContext> contexts;

            lock (_contexts)
            {
                // Any context older than its own RouteWaitTimeout in seconds is checked, e.g.
                // created at 12:00:00 with timeout 30 it qualifies after 12:00:30; only those
                // still in Routing are failed.
                contexts = _contexts
                    .Where(c => c.Timestamp.AddSeconds(c.RouteWaitTimeout) < now)
                    .ToList();
            }

            foreach (var context in contexts)
            {
                if (context.State == MPState.Routing)
                {
                    context.SetFailed(
                        new RouteUnavailableException(
                            $"E4046-04: timeout waiting for route ({context.RouteWaitTimeout})."), ServiceStatusCode.Successful); 
                    
                    QueueEvent(context);
                }
            }

            _tick?.Invoke(this, null);

            // Remove expired routes
            NRT.ExpireRoutes();
        }

        /// <summary>
        /// Enables ticks on the instance from the core platform
        /// </summary>
        /// <param name="enable">True to enable; False to disable</param>
        private void ScheduleTick(bool enable)
        {
            // One-shot schedule: period -1 disables repetition and ProcessTick re-arms after each
            // tick, so a slow OnTick never overlaps the next one; -1 as due time stops the timer
            // when leaving Ready.
            _periodictimer.Change(enable ? PollInterval : -1, -1);
        }

        /// <summary>
        /// Called to trigger a connection change event
        /// </summary>
        protected void TriggerConnectionChange()
        {
            try
            {
                _connectionchange?.Invoke(this, null);
            }
            catch (Exception error)
            {
                Warning(true, $"W5169-06: connect change event exception:", error);
            }
        }

        /// <summary>
        /// Gets an enumeration of the active message contexts
        /// </summary>
        /// <returns>An enumeration of all active <see cref="IMessageContext"/> instances</returns>
        private IEnumerable<IMessageContext> GetActiveContexts()
        {
            lock (_contexts)
            {
                // A copy is returned so callers can enumerate without holding the lock while
                // contexts are added or removed.
                return _contexts.ToArray();
            }
        }

        #endregion
    }
}
