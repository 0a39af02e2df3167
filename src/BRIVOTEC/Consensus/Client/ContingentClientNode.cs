/*
 * Runs a client for one named contingent of consensus nodes: it finds the contingent's nodes
 * through a service lookup, then starts operations and carries their messages to and from those
 * nodes. Work arrives as queued events handled one at a time, and the node moves from Initial to
 * Starting to either Ready or Failed. Start and Execute calls that arrive while Starting are
 * parked and replayed once the state settles. Each outgoing request is recorded under its
 * timestamp so that the response can be routed back to the operation that sent it. Messages can
 * also be held until an access ticket or access token arrives through the TicketEvent and
 * TokenEvent callbacks.
 */
using BRIVOTEC.Components;
using BRIVOTEC.Consensus.Client.Abstract;
using BRIVOTEC.Consensus.Client.Collection;
using BRIVOTEC.Consensus.Client.Events;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Security;
using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BRIVOTEC.Consensus.Client
{
    public class ContingentClientNode : UserNetworkNode, IContingentClientNode, IOperationContext
    {
        /// <summary>
        /// ContingentRegister compares TimeEntered, the UTC time of entering this state, with the
        /// current time to decide when to give up waiting for nodes.
        /// </summary>
        protected class Starting : StateBase
        {
            #region properties
            public DateTime TimeEntered { get; }
            #endregion

            public Starting()
            {
                TimeEntered = DateTime.UtcNow;
            }
        }

        protected class Ready : StateBase
        {
        }

        /// <summary>
        /// Holds the error that OnEnterState hands to every parked waiter, and that ProcessStart
        /// hands to any Start call made after the failure.
        /// </summary>
        protected class Failed : StateBase
        {
            #region properties
            public Exception Error { get; }
            #endregion

            public Failed( Exception error )
            {
                Error = error;
            }
        }

        /// <summary>
        /// Completed by ProcessStart, either at once or after being parked in _readywaiters until
        /// the node leaves Starting.
        /// </summary>
        protected class StartEvent : WaitableEventTaskBase<int>
        {
            public StartEvent()
            {
            }
        }

        protected class ServiceLookupRestartEvent : EventBase
        {
            public ServiceLookupRestartEvent()
            {
            }
        }

        /// <summary>
        /// Result is set to the operation up front, so the task returned by Execute yields this
        /// same operation when the event is completed. The same event instance is queued again once
        /// a pending ticket arrives.
        /// </summary>
        protected class OperationBeginEvent : WaitableEventTaskBase<Operation>
        {
            #region properties
            public Operation Operation { get; }
            #endregion

            public OperationBeginEvent( Operation operation )
            {
                Operation = operation;
                Result = operation;
            }

            #region methods
            public override string ToString()
            {
                return $"{GetType().Name}({Operation?.ToString()})";
            }
            #endregion
        }

        /// <summary>
        /// Keeps the begin event so that completion can finish the task that Execute handed out.
        /// </summary>
        protected class OperationCompleteEvent : EventBase
        {
            #region properties
            public OperationBeginEvent E { get; }
            #endregion

            public OperationCompleteEvent( OperationBeginEvent e )
            {
                E = e;
            }
        }

        protected class ServiceLookupResultEvent : EventBase
        {
            #region properties
            public ServiceResolverElement SRE { get; }
            #endregion

            public ServiceLookupResultEvent( ServiceResolverElement sre )
            {
                SRE = sre;
            }
        }

        /// <summary>
        /// Lets an operation run an action as a queued event, through
        /// IOperationContext.Synchronize, in order with the node's other handlers.
        /// </summary>
        protected class SynchronizeEvent : EventBase
        {
            #region properties
            public Action Action { get; }
            #endregion

            public SynchronizeEvent( Action action )
            {
                Action = action;
            }
        }

        /// <summary>
        /// Adapter ticks are turned into queued events so that ProcessTick reads the state inside
        /// event processing rather than on the adapter's callback.
        /// </summary>
        protected class TickEvent : EventBase
        {
            public TickEvent()
            {
            }
        }

        /// <summary>
        /// Gathers the replies produced while one incoming message is handled; OnTransact returns
        /// Output. Dispose does nothing.
        /// </summary>
        protected class TransactContext : IDisposable
        {
            public Message Input { get; }
            public List<Message> Output { get; }

            public TransactContext( Message input )
            {
                Input = input;
                Output = new List<Message>();
            }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Per-key entries for mastered operations, so that a MasterMessage for a key reaches every
        /// operation registered under it. An entry is removed when Done empties it. Guarded by a
        /// lock on the dictionary.
        /// </summary>
        private readonly Dictionary<ConsensusKey, OperationEntry> _operations;
        /// <summary>
        /// Maps the timestamp of each outgoing request to its operation. Dictionary.Add throws if
        /// two requests share a timestamp, so each request needs a distinct one. Entries are
        /// removed when the matching response arrives.
        /// </summary>
        private readonly Dictionary<DateTime, Operation> _operationrequests;
        /// <summary>
        /// Start and OperationBegin events parked while the node is Starting.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _readywaiters;

        public string ContingentName { get; }
        private ClientContingentMonitor Nodes { get; }
        public QuotaManager QuotaManager { get; }
        protected Random Random { get; }
        /// <summary>
        /// Set after each lookup result has been applied. ProcessTick uses it to repeat the lookup
        /// once it is more than 10 seconds old.
        /// </summary>
        protected DateTime LastLookupCompleted { get; private set; }

        public event ContingentTicketEventHandler TicketEvent;
        public event AccessTokenEventHandler TokenEvent;

        /// <summary>
        /// Locked both when changed and when copied for delivery.
        /// </summary>
        private readonly HashSet<IContingentClientNotificationListener> _notificationlisteners = new HashSet<IContingentClientNotificationListener>();

        public ContingentClientNode( INetworkAdapter adapter, string contingent )
            : base( adapter )
        {
            ContingentName = contingent ?? throw new ArgumentNullException( nameof( contingent ) );
            Nodes = new ClientContingentMonitor();
            QuotaManager = new QuotaManager();
            Random = new Random();

            _operations = new Dictionary<ConsensusKey, OperationEntry>();
            _readywaiters = new WaitableEventQueue<WaitableEvent>();
            _operationrequests = new Dictionary<DateTime, Operation>();

            ConsensusCommonSetup.RegisterMessageTypes();

            // Each event type maps to one handler; QueueEvent delivers events to these handlers.
            AddHandler<OperationBeginEvent>( ProcessOperationBegin );
            AddHandler<OperationCompleteEvent>( ProcessOperationComplete );
            AddHandler<ServiceLookupRestartEvent>( _ => ServiceLookupRequestBegin() );
            AddHandler<ServiceLookupResultEvent>( ProcessServiceLookupResult );
            AddHandler<SynchronizeEvent>( ProcessSynchronize );
            AddHandler<StartEvent>( ProcessStart );
            AddHandler<TickEvent>( ProcessTick );

            // Every adapter tick becomes a TickEvent.
            Adapter.Tick += OnAdapterTick;
        }

        private void OnAdapterTick( object sender, EventArgs e )
        {
            QueueEvent( new TickEvent() );
        }

        protected override bool ShowEvents
        {
            get
            {
                return ClassTrace.IsTraceEnabled( typeof( ConsensusClientEventsTraceFlag ) );
            }
        }

        protected override bool ShowState
        {
            get
            {
                return ClassTrace.IsTraceEnabled( typeof( ConsensusClientStateTraceFlag ) );
            }
        }

        public override bool ShowIO
        {
            get
            {
                return ClassTrace.IsTraceEnabled( typeof( ConsensusClientIOTraceFlag ) );
            }
        }

        public override string ToString()
        {
            return $"CCN({Address?.ToString()})";
        }

        /// <summary>
        /// Throws ApplicationException with the default text when no message is given. Used to
        /// assert that an operation belongs to this context and that a failed ticket did not hit a
        /// started operation.
        /// </summary>
        private void Check( bool condition, string message = null )
        {
            if ( !condition )
            {
                throw new ApplicationException( message ?? "E4756-17: CUBE client CHECK failed." );
            }
        }

        /// <summary>
        /// Entering Starting sends the first service lookup. Entering Ready queues the parked
        /// events again, so they are handled anew in Ready: Start calls complete and operations
        /// begin. Entering Failed completes the parked events with the error.
        /// </summary>
        protected override void OnEnterState( StatefulObject.StateBase snew )
        {
            base.OnEnterState( snew );

            if ( snew is Starting )
            {
                ServiceLookupRequestBegin();
            }
            else if ( snew is Ready )
            {
                _readywaiters.Requeue( e => QueueEvent( e ) );
            }
            else if ( snew is Failed fail )
            {
                _readywaiters.Complete( fail.Error );
            }
        }

        /// <summary>
        /// Start the client operation.
        /// </summary>
        /// <returns>The Task</returns>
        public Task Start()
        {
            // The task ends once the node is Ready, or with an error if it fails or cannot start.
            return QueueEvent( new StartEvent() ).Task;
        }

        /// <summary>
        /// Execute an operation.
        /// </summary>
        /// <param name="operation">The Operation.</param>
        /// <returns>The Task.</returns>
        public Task<Operation> Execute( Operation operation )
        {
            // The task stays pending until the operation completes, and its result is the
            // operation passed in.
            return QueueEvent( new OperationBeginEvent( operation ) ).Task;
        }

        #region IOperationContext

        bool IOperationContext.IsProcessing => IsProcessing;

        /// <summary>
        /// The action runs later as a SynchronizeEvent, not during this call.
        /// </summary>
        void IOperationContext.Synchronize( Action action )
        {
            QueueEvent( new SynchronizeEvent( action ) );
        }

        /// <summary>
        /// The ClientContingentMonitor picks among the given addresses.
        /// </summary>
        NetworkAddress IOperationContext.SelectNode( params NetworkAddress[] addresses )
        {
            return Nodes.NodeSelect( addresses );
        }

        void IOperationContext.Send( Operation operation, Message message )
        {
            OperationMessageSend( operation, message );
        }

        /// <summary>
        /// Only ConsensusKeyOperation instances that have a key are handled. When the operation's
        /// entry reports a removal, the whole key entry is cleared. If no entry exists, both
        /// warnings are logged: not registered and not removed.
        /// </summary>
        void IOperationContext.Done( Operation operation )
        {
            var remove = false;

            if ( operation is ConsensusKeyOperation coo )
            {
                var key = coo.Key;

                if ( key != null )
                {
                    OperationEntry oe = GetOperationEntry( key, false );

                    if ( oe != null )
                    {
                        if ( oe.Remove( operation ) )
                        {
                            remove = true;
                            ClearOperationEntry( key );
                        }
                    }
                    else
                    {
                        Warning( true, $"W4756-18: CUBE client OPERATION [{operation}] was not registered." );
                    }

                    if ( !remove )
                    {
                        Warning( true, $"W5244-06: CUBE client OPERATION [{operation}] was not removed from operation entry {key}." );
                    }
                }
            }
        }

        /// <summary>
        /// A snapshot taken from the monitor of the nodes found so far.
        /// </summary>
        public NetworkAddress[] ContingentNodes
        {
            get
            {
                return Nodes.GetContingentNodes();
            }
        }    

        #endregion
        #region NetworkNode

        /// <summary>
        /// Messages are checked in a fixed order. A MasterMessage goes to the operations registered
        /// for its key. A response goes to the operation whose request timestamp matches. A
        /// notification request goes to the listeners. Anything else goes to the base handler.
        /// Replies from all branches are collected in the context.
        /// </summary>
        protected override IEnumerable<Message> OnTransact( Message message )
        {
            using TransactContext context = new TransactContext( message );

            if ( message is MasterMessage master )
            {
                ReceiveMasterMessage( context, master );
            }
            else if ( message.IsResponse && LookupOperationByRequestTimestamp( message.RequestTimestamp ) is Operation operation )
            {
                ReceiveOperationResponse( context, message, operation );
            }
            else if ( message is NotificationMessage notification )
            {
                if ( notification.IsRequest )
                {
                    OnNotificationReceived( notification );
                }
                else
                {
                    Warning( true, $"W5239-06: message [{notification}] was not used." );
                }
            }
            else
            {
                Warning( false, $"W3963-04: client did not use message [{message}]." );
                context.Output.AddRange( base.OnTransact( message ) );
            }

            return context.Output;
        }

        #endregion
        #region private methods

        /// <summary>
        /// Each operation registered under the key receives the master message. Their replies are
        /// prepared and protected before they join the output. A key with no entry yields no
        /// output.
        /// </summary>
        private void ReceiveMasterMessage( TransactContext context, MasterMessage master )
        {
            OperationEntry entry = GetOperationEntry( master.Key, false );

            if ( entry != null )
            {
                foreach ( var operation in entry.Operations )
                {
                    var output = operation.Transact( new Message[] { master } );
                    AddOperationOutput( context, operation, output );
                }
            }
        }

        /// <summary>
        /// The pending entry is removed before the operation handles the response, so a later
        /// message with the same request timestamp no longer reaches this operation through
        /// OnTransact.
        /// </summary>
        private void ReceiveOperationResponse( TransactContext context, Message message, Operation operation )
        {
            lock ( _operationrequests )
            {
                _operationrequests.Remove( message.RequestTimestamp );
            }

            var output = operation.Transact( new[] { message } ).ToArray(); // Constrain the IEnumerable.
            AddOperationOutput( context, operation, output );
        }

        /// <summary>
        /// A NetworkStatusMessage response that carries a ServiceResolverElement becomes a
        /// ServiceLookupResultEvent; only the first such element is used. All other responses, and
        /// status messages without one, fall through to the base handler.
        /// </summary>
        protected override bool OnResponseReceived( Message message )
        {
            var handled = false;

            if ( message is NetworkStatusMessage nsm )
            {
                if ( nsm.IsResponse )
                {
                    if ( nsm.Contents.OfType<ServiceResolverElement>().FirstOrDefault() is ServiceResolverElement lookup )
                    {
                        QueueEvent( new ServiceLookupResultEvent( lookup ) );
                        handled = true;
                    }
                }
            }
            else if ( message is TransmissionStatusMessage tsm )
            {
                Log.Restraint( "[{0,-30}] TODO: transmission-status ({1}, {2}): {3}", this, tsm.Sender, tsm.StatusCode, tsm.ReasonText );
            }

            if ( !handled )
            {
                handled = base.OnResponseReceived( message );
            }

            return handled;
        }

        /// <summary>
        /// Case by case: from Initial the node moves to Starting, which sends the lookup, and then
        /// parks the event. While Starting, the event is parked, and if Enqueue returns false it
        /// completes now. In Ready it completes at once without error. In Failed it completes with
        /// the stored error. Any other state throws, and the exception completes the event.
        /// </summary>
        private void ProcessStart( StartEvent e )
        {
            bool wait = false;
            Exception fail = null;
            try
            {
                if ( State is StatefulObject.Initial )
                {
                    SetState( new Starting() );
                }

                if ( State is Starting )
                {
                    wait = _readywaiters.Enqueue( e );
                }
                else if ( !( State is Ready ) )
                {
                    if ( State is Failed f )
                    {
                        fail = f.Error;
                    }
                    else
                        throw new InvalidOperationException( $"E4762-26: cannot start in state [{State}]." );
                }
            }
            catch ( Exception exception )
            {
                fail = exception;
            }

            if ( !wait )
            {
                e.Complete( fail );
            }
        }

        /// <summary>
        /// Registers the returned endpoints, which may change the state, and only then records the
        /// completion time.
        /// </summary>
        private void ProcessServiceLookupResult( ServiceLookupResultEvent e )
        {
            var sre = e.SRE;
            Trace( Verbose, $"M4776-17: CUBE client service resolver result [{sre.StatusCode}] with {sre.Endpoints?.Count} record(s):", ObjectDebugFormatter.ToDebugString( sre ) );
            ContingentRegister( sre.Endpoints );
            LastLookupCompleted = DateTime.UtcNow;
        }

        /// <summary>
        /// While Starting, the event is parked. In Ready, the operation begins and the task stays
        /// pending until an OperationCompleteEvent arrives. In any other state, including Failed,
        /// the InvalidOperationException is logged and completes the task with that error. A parked
        /// event returns here once the node is Ready.
        /// </summary>
        private void ProcessOperationBegin( OperationBeginEvent e )
        {
            bool wait = false;
            Exception fail = null;
            try
            {
                if ( State is StatefulObject.Initial )
                {
                    SetState( new Starting() );
                }

                if ( State is Starting )
                {
                    _readywaiters.Enqueue( e );
                    wait = true;
                }
                else if ( State is Ready )
                {
                    OperationBegin( e );
                    wait = true;
                }
                else
                    throw new InvalidOperationException( $"E4068-18: operation cannot start in state [{State}]." );
            }
            catch ( Exception exception )
            {
                Warning( true, $"E4068-19: CUBE client [{e.Operation}] failed to start [{exception.GetType().Name}]: {exception.Message}", exception );
                fail = exception;
            }

            if ( !wait )
            {
                e.Complete( fail );
            }
        }

        /// <summary>
        /// Completes the task returned by Execute on DeferredCompletionWorker rather than inside
        /// this handler. The operation's Error decides how it ends.
        /// </summary>
        private void ProcessOperationComplete( OperationCompleteEvent e )
        {
            DeferredCompletionWorker.Instance.QueueWork( () =>
            {
                e.E.Complete( e.E.Operation.Error );
            } );
        }

        private void ProcessSynchronize( SynchronizeEvent e )
        {
            e.Action();
        }

        /// <summary>
        /// Only while Ready. Example: if the last lookup finished at t and this tick comes at t+11
        /// s, then t+10 s is earlier than now and a new lookup is queued. At t+9 s nothing happens.
        /// </summary>
        private void ProcessTick( TickEvent e )
        {
            if ( State is Ready )
            {
                if ( LastLookupCompleted.AddSeconds( 10 ) < DateTime.UtcNow )
                {
                    QueueEvent( new ServiceLookupRestartEvent() );
                }
            }
        }

        /// <summary>
        /// With an operation, each message is prepared, which records requests under their
        /// timestamp. Messages whose token is still pending are left out, and MessageTokenComplete
        /// sends them later. Without an operation, the output passes through unchanged.
        /// </summary>
        private void AddOperationOutput( TransactContext context, Operation operation, IEnumerable<Message> output )
        {
            if ( operation != null )
            {
                foreach ( var message in output )
                {
                    var prepared = OperationMessagePrepare( operation, message );
                    if ( OperationMessageProtect( operation, prepared ) )
                    {
                        context.Output.Add( prepared );
                    }
                }
            }
            else
            {
                context.Output.AddRange( output );
            }
        }

        /// <summary>
        /// Looks up the endpoints registered for ContingentName.
        /// </summary>
        private void ServiceLookupRequestBegin()
        {
            Send( CreateServiceLookupRequest( ContingentName, 1 ) );
        }

        /// <summary>
        /// Null endpoints are treated as empty. Each endpoint is bound on the adapter and added to
        /// its node's entry, creating the entry if needed. Only a node still Starting changes
        /// state. Example: Starting entered at T, an empty result at T+3 s schedules a retry, and
        /// another empty result at T+6 s moves the node to Failed. Count includes nodes from
        /// earlier lookups.
        /// </summary>
        private void ContingentRegister( List<ServiceEndpointDescriptor> endpoints )
        {
            foreach ( var seq in endpoints ?? Enumerable.Empty<ServiceEndpointDescriptor>() )
            {
                Adapter.Bind( seq, BindAction.Bind );
                Nodes.GetNodeEntry( seq.ServiceAddress, true ).WithEndpoint( seq );
            }

            if ( State is Starting st )
            {
                if ( 0 < Nodes.Count )
                {
                    // Reaching Ready replays the parked Start and Execute events.
                    Trace( true, $"M4776-20: CUBE contingent found " + Nodes.Count + " nodes." );
                    SetState( new Ready() );
                }
                else if ( st.TimeEntered.AddSeconds( 5 ) < DateTime.UtcNow )
                {
                    Exception fail = new ApplicationException( "E4776-19: CUBE contingent services unavailable." );
                    SetState( new Failed( fail ) );
                }
                else
                {
                    Timers.SetTimeout( "service-lookup-retry", 1, () => QueueEvent( new ServiceLookupRestartEvent() ) );
                }
            }
        }

        /// <summary>
        /// Returns null when no pending request has this timestamp, and OnTransact then tries its
        /// other branches.
        /// </summary>
        private Operation LookupOperationByRequestTimestamp( DateTime qts )
        {
            lock ( _operationrequests )
            {
                _operationrequests.TryGetValue( qts, out Operation result );
                return result;
            }
        }

        /// <summary>
        /// An operation may belong to at most one node; Check throws if it already has another
        /// context. If a ticket is pending, this returns early and the ticket callback queues the
        /// begin event again. A mastered operation is registered under its key before its first
        /// messages go out, so master messages for that key can reach it. Transact with no input
        /// yields the operation's opening messages.
        /// </summary>
        private void OperationBegin( OperationBeginEvent e )
        {
            var operation = e.Operation;
            Check( operation.Context == null || this == operation.Context );
            operation.Context = this;

            if ( operation.IsTicketRequired )
            {
                Trace( false, $"M4762-27: CUBE client [{operation}] get ticket ..." );
                if ( !OperationTryGetTicket( e ) )
                    return;
            }

            Trace( false, $"M4076-01: CUBE client [{operation}] start ..." );

            if ( operation is MasteredOperation mo )
            {
                GetOperationEntry( mo.Key, true ).Add( operation );
            }

            // When the operation completes, its Execute task is finished through a queued
            // OperationCompleteEvent.
            operation.Completed += ( object sender, EventArgs args ) => { QueueEvent( new OperationCompleteEvent( e ) ); };

            foreach ( var message in operation.Transact( Array.Empty<Message>() ) )
            {
                OperationMessageSend( operation, message );
            }
        }

        /// <summary>
        /// Ask the ticket handler for an access ticket for the operation.
        /// </summary>
        /// <param name="trigger">The trigger.</param>
        /// <returns>True if ticket did not have to be asked from the client. False if another event will be queued later.</returns>
        /// <exception cref="ApplicationException">E4762-29: access-ticket unavailable.</exception>
        private bool OperationTryGetTicket( OperationBeginEvent trigger )
        {
            bool result;

            var operation = trigger.Operation;

            if ( TicketEvent != null )
            {
                var eArgs = new ContingentTicketEventArgs();
                eArgs.ContingentName = ContingentName;
                eArgs.Security = operation.Security;
                eArgs.CompletionCallback = ( t, r ) => OperationTicketCompletion( trigger, t, r );
                TicketEvent.Invoke( this, eArgs );
                // A ticket returned at once is used directly. IsPending without a ticket defers to
                // the callback. Neither one is an error.
                if ( null != eArgs.Ticket )
                {
                    operation.Ticket = eArgs.Ticket;
                    result = true;
                }
                else if ( eArgs.IsPending )
                {
                    result = false;
                }
                else
                    throw new ApplicationException( "E4762-29: access-ticket unavailable." );
            }
            else
                throw new NotSupportedException( "E4762-28: access-ticket handler unavailable." );

            return result;
        }

        /// <summary>
        /// On an error or a missing ticket, the operation, which must not have started, is marked
        /// failed and completed. Otherwise the ticket is stored and the same begin event is queued
        /// again, so ProcessOperationBegin runs once more.
        /// </summary>
        private void OperationTicketCompletion( OperationBeginEvent trigger, IContingentAccessTicket ticket, Exception exception )
        {
            if ( ( null != exception ) || ( null == ticket ) )
            {
                Check( !trigger.Operation.WasStarted );
                trigger.Operation.SetFailed( exception ?? new ApplicationException( "E4762-30: ticket not received." ) );
                QueueEvent( new OperationCompleteEvent( trigger ) );
            }
            else
            {
                if ( null != ticket )
                {
                    trigger.Operation.Ticket = ticket;
                    QueueEvent( trigger );
                }
            }
        }

        /// <summary>
        /// Prepare the message for transmission.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <param name="message">The message.</param>
        /// <returns>The message.</returns>
        private Message OperationMessagePrepare( Operation operation, Message message )
        {
            // Fills in whatever the operation left empty. The sender becomes this node and the
            // recipient becomes a node the monitor selects; the warning is skipped for
            // InsertRequest. A default timestamp is replaced by a fresh one.
            if ( null == message.Sender )
                message.Sender = Address;

            if ( null == message.Recipient )
            {
                message.Recipient = Nodes.NodeSelect();
                if ( !( message is InsertRequest ) )
                    Warning( true, $"W5246-04: selected random node {message.Recipient.ToPrintableString()} for [{message}]." );
            }

            if ( default( DateTime ) == message.Timestamp )
            {
                message.Timestamp = TimestampFactory.GetNextTimestamp();
            }

            // Only requests are recorded, because they are the messages whose responses must find
            // their operation. Add throws on a timestamp that is already pending.
            if ( message.IsRequest )
            {
                lock ( _operationrequests )
                {
                    _operationrequests.Add( message.Timestamp, operation );
                }
            }

            return message;
        }

        /// <summary>
        /// Protect the message.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <param name="message">The message.</param>
        /// <returns>True if the message should be sent right away. Otherwise, another event will be queued to complete sending.</returns>
        /// <exception cref="ApplicationException">token-event not supported</exception>
        private bool OperationMessageProtect( Operation operation, Message message )
        {
            // Messages from operations without an IContingentAccessTicket are sent as they are.
            bool result;

            if ( operation.Ticket is IContingentAccessTicket ticket )
            {
                if ( TokenEvent != null )
                {
                    var eArgs = new AccessTokenEventArgs( operation.Security, ticket, message.Recipient );
                    eArgs.CompletionCallback = ( t, r ) => MessageTokenComplete( operation, message, t, r );
                    TokenEvent( this, eArgs );

                    // IsPending is checked first, so a pending result defers sending even when a
                    // token is also present.
                    if ( eArgs.IsPending )
                    {
                        result = false;
                    }
                    else if ( null != eArgs.Token )
                    {
                        SetMessageToken( message, eArgs.Token );
                        result = true;
                    }
                    else
                        throw new ApplicationException( "E4764-10: access-token was not received." );
                }
                else
                    throw new ApplicationException( "E4764-09: token event not supported." );
            }
            else
                result = true;

            return result;
        }

        /// <summary>
        /// A RelayMessage gets the token in its setup data, which is created if missing. A
        /// ContingentMessage gets it directly. Other types only log a warning and keep no token.
        /// </summary>
        private void SetMessageToken( Message message, byte[] token )
        {
            if ( message is RelayMessage rm )
            {
                rm.Setup = rm.Setup ?? new RelaySetupData();
                rm.Setup.AccessToken = token;
            }
            else if ( message is ContingentMessage cm )
            {
                cm.AccessToken = token;
            }
            else
                Warning( true, $"E5205-16: message [{message}] did not support access-token." );
        }

        /// <summary>
        /// Runs from the token callback after sending was deferred. On success the message gets its
        /// token and is sent. On failure the error is pruned, logged and recorded on the operation.
        /// </summary>
        private void MessageTokenComplete( Operation operation, Message message, byte[] token, Exception error )
        {
            if ( null == error )
            {
                SetMessageToken( message, token );
                Send( message );
            }
            else
            {
                error = error.PruneToSignificant();
                Warning( true, "W4764-11: CUBE client token acquisition failed: " + error.Message, error );
                operation.SetFailed( error );
            }
        }

        /// <summary>
        /// When the token is pending, sending is left to MessageTokenComplete.
        /// </summary>
        private void OperationMessageSend( Operation operation, Message message )
        {
            OperationMessagePrepare( operation, message );
            if ( !OperationMessageProtect( operation, message ) )
                return;
            Send( message );
        }

        /// <summary>
        /// The listeners are copied under the lock and called outside it, so a listener can
        /// register or unregister during Notify without changing the set being enumerated.
        /// </summary>
        private void OnNotificationReceived( NotificationMessage notify )
        {
            IEnumerable<IContingentClientNotificationListener> listeners;

            lock ( _notificationlisteners )
            {
                listeners = _notificationlisteners.ToList();
            }

            foreach ( var listener in listeners )
            {
                listener.Notify( notify.Key );
            }
        }

        #endregion
        #region IContingentClientNode

        /// <summary>
        /// Returns the HashSet result: false when adding a listener already present or removing one
        /// that is absent.
        /// </summary>
        bool IContingentClientNode.RegisterNotificationListener( IContingentClientNotificationListener listener, bool remove )
        {

            lock ( _notificationlisteners )
            {
                if ( !remove )
                {
                    return _notificationlisteners.Add( listener );
                }
                else
                {
                    return _notificationlisteners.Remove( listener );
                }
            }
        }

        #endregion
        #region operation entry

        /// <summary>
        /// Returns null when the key has no entry and createif is false.
        /// </summary>
        private OperationEntry GetOperationEntry( ConsensusKey key, bool createif )
        {
            OperationEntry result;

            lock ( _operations )
            {

                if ( !_operations.TryGetValue( key, out result ) && createif )
                {
                    result = new OperationEntry();
                    _operations.Add( key, result );
                }

            }

            return result;
        }

        /// <summary>
        /// The trace fires only when this removal leaves no entries at all.
        /// </summary>
        private void ClearOperationEntry( ConsensusKey key )
        {
            lock ( _operations )
            {

                if ( _operations.Remove( key ) && _operations.Count == 0 )
                {
                    Trace( false, "M4756-21: CUBE client all operations done." );
                }

            }
        }

        #endregion

    }

}
