/*
 * Runs one node of a consensus network as a state machine that loads its consensus keys, joins its
 * peers by exchanging certificates, recovers lost keys from them and then serves key-based
 * requests. Startup moves from Loading through database-load events to Injection, then Recovery,
 * then Ready. Loading fills the urn from the database, STATUS and CERTIFICATE messages import and
 * issue certificates until the node is a member, and SYNCHRONIZE exchanges apply the peers'
 * lost-key lists until the contingent reports synchronized. Incoming messages enter through
 * Transact, which routes them by type and returns the replies gathered in a TransactContext.
 * Replication requests are queued as events and started as observer tasks, and their completion is
 * queued back as an event instead of being handled on the task's thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Common;

using BRIVOTEC.Diagnostics;
using BRIVOTEC.Consensus.Contingent;
using BRIVOTEC.Consensus.Database.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Data.CongregationStates;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Consensus.Exceptions;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Consensus.Replication;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Abstract;
using ICertificateStore = BRIVOTEC.Security.Abstract.ICertificateStore;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Store;

using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;

using Common.Stateful;

namespace BRIVOTEC.Consensus.Abstract
{
    public abstract partial class ConsensusNode : StatefulObject, IConsensusNode, INetworkNode
    {
        public abstract NetworkAddress Address { get; }
        public abstract string ContingentName { get; }
        public abstract string NetworkName { get; }

        protected abstract ISecurityProvider Security { get; }
        public abstract IBRIVOTECDA Database { get; }
        protected abstract object InstanceKeyPair { get; }

        protected abstract void SendToNetwork(BRIVOTEC.Network.Message message);
        protected abstract IFunctionCallContext CreateCallContext(IAuthorizationTicket ticket = null);
        /// <summary>
        /// Turns a contingent access ticket, which may be null, into an authorization ticket and
        /// then calls the abstract overload.
        /// </summary>
        protected IFunctionCallContext CreateCallContext(IContingentAccessTicket ticket)
        {
            return CreateCallContext(CreateAuthorizationTicket(ticket));
        }
        protected abstract IReplicationContext CreateReplicationContext(IDistributedState ds);

        /// <summary>
        /// These Lazy fields build their objects on first use, after subclass construction has
        /// finished. They depend on one another: Self needs Contingent, and the instance
        /// certificate needs Security and the certificate store.
        /// </summary>
        private readonly Lazy<ICertificateStore>
            _certificatestore;             // security certificates
        /// <summary>
        /// A unique number per instance from ObjectNumberFactory. It is exposed as ID and Tag and
        /// appears in ToString.
        /// </summary>
        private int
            _sequence;                   // sequence-id
        private bool
            _showio;                     // display IO messages
        /// <summary>
        /// Holds replication events waiting to start. ProcessReplication fills it, and each
        /// ReplicationFlush call takes at most one event from it.
        /// </summary>
        private readonly WaitableEventQueue<ReplicationEvent>
            _replqueue;                  // replication event-queue
        private readonly Lazy<IContingentNodeMonitor>
            _self;                       // contingent monitor for self.
        private readonly Lazy<ContingentMonitor>
            _monitor;                       // the contingent monitor instance.     
        private readonly Lazy<Certificate>
            _instancecert;               // instance certificate

        public ICertificateStore CS => _certificatestore.Value;                                 // propagate value
        public IContingentMonitor Contingent => _monitor.Value;                                 // the node contingent monitor (creates a reference to self)
        internal DistributedStateCache DSM { get; }                                             // the distributed state cache & manager
        public DistributedStateRepository DSR { get; }                                         // the distributed state repository
        public bool EnableReplication => true;                                                  // allow controlled treatment during debugging
        public int ID => _sequence;                                                             // assigned sequence number
        /// <summary>
        /// Reads true in every state except Ready, including Loading, Injection and Recovery.
        /// Writing goes through SetDisabled, which acts only in Ready or Disabled.
        /// </summary>
        public bool IsDisabled                                                                  // if true the node is inactive due to abnormalities
        {
            get => !(State is Ready);                                                           // inactive due node disable
            set => SetDisabled(value);                                                          // enable/disable node
        }
        public bool IsReady => State is Ready;                                                  // true if ready
        public Certificate InstanceCertificate => _instancecert.Value;                          // the instance certificate
        /// <summary>
        /// Reading this creates and registers the instance certificate on first access.
        /// </summary>
        public Subject InstanceSubject => InstanceCertificate?.Subject;                         // the instance subject

        public ContingentManifest Manifest { get; }                                             // the contingent manifest
        public object PublicKey => InstanceKeyPair;                                             // the asymmetric key-pair
        public IRefreshMonitor RefreshMonitor { get; }                                          // the refresh monitor

        public RoutingVector Routing => Urn.Routing;                                       // the route vector from the urn

        public IContingentRoutingTable RT { get; }                                              // the contingent routing table

        protected IContingentNodeMonitor Self => _self.Value;                                   // contingent monitor for local (self) node only
        protected ConsensusNodeSetupData SetupData { get; private set; }
        internal Urn Urn { get; }                                                               // the node urn

        public event EventHandler StateChanged;                                                 // event for UI feedback

        #region Construction

        /// <summary>
        /// Sub-objects get this node's Tag so their traces can be matched to it. Handlers are
        /// registered for the load, synchronization, node-set and replication events.
        /// </summary>
        public ConsensusNode()
        {
            _sequence = ObjectNumberFactory.GetNextID();                                        // get the next unique id
            _instancecert = new Lazy<BRIVOTEC.Security.Data.Certificate>(ValidateInstanceCertificate);
            _certificatestore = new Lazy<ICertificateStore>(ValidateCertificateStore);
            _monitor = new Lazy<ContingentMonitor>(ValidateContingentMonitor);
            _replqueue = new WaitableEventQueue<ReplicationEvent>();
            _self = new Lazy<IContingentNodeMonitor>(ValidateSelf);

            // DSM is built on DSR, so the repository has to exist first.
            DSR = new DistributedStateRepository(this);                                        // create the repository manager
            RefreshMonitor = new RefreshMonitor { Tag = Tag };                                  // refresh monitor
            DSM = new DistributedStateCache(DSR);                                              // create the state cache manager
            RT = new ContingentRoutingTable { Tag = Tag };                                      // create the operational routing table
            Urn = new Urn();                                                                    // node urn

            AddHandler<LoadDatabaseStartEvent>(ProcessLoadDatabaseStart);               // handle start of database load event
            AddHandler<LoadDatabaseCompleteEvent>(ProcessLoadDatabaseComplete);             // handle completion of database load event
            AddHandler<ContingentSynchronizedEvent>(ProcessContingentSynchronized);         // handle contingent synchronized event
            AddHandler<NodeSetChangedEvent>(ProcessNodeSetChanged);                         // handle node set changed event
            AddHandler<ReplicationEvent>(ProcessReplication);                         // handle replication event
            AddHandler<ReplicationCompleteEvent>(ProcessReplicationComplete);               // handle replication complete
        }

        #endregion Construction

        #region Debug Parameters

        public string Tag => _sequence.ToString();                                              // returns the instance identifier as a string
        public string DebugState => State.ToString();                                           // the StateBase information
        protected bool Verbose => false;                                                        // true if verbose tracing enabled
        protected bool ShowLoading => false;                                                    // true to show node loading and activation
        protected bool ShowReplication => ClassTrace.IsTraceEnabled(typeof(ConsensusNodeReplicationTraceFlag));    // true to show replication
        protected bool ShowSecurity => ClassTrace.IsTraceEnabled(typeof(BRIVOTECConsensusSecurityTraceFlag));      // true to show security operations
        protected bool ShowSynchronization => false;                                            // true to show synchronization information
        protected bool ShowTasks => false;                                                      // true to show distribution tasks
        public bool ShowIO                                                                      // true to show all IOs ( tracing happens in the Receiver )
        {
            get => _showio || ClassTrace.IsTraceEnabled(typeof(ConsensusNodeIOTraceFlag));      // true enable IO
            set => _showio = value;                                                             // enable or disable
        }
        protected bool ShowServiceResolver => false;                                                  // true to show resolver activity
        protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(ConsensusNodeStateTraceFlag));               // controls show for basic StateMachine
        #region ToString

        public override string ToString()
        {
            return GetType().Name + "(" + _sequence.ToString() + ")";                           // for debugging
        }

        #endregion ToString

        /// <summary>
        /// Traces only received messages, those with sending false, and skips NetworkStatusMessage.
        /// An '@' marks a message that carries authentication data.
        /// </summary>
        protected void TraceIO(BRIVOTEC.Network.Message message, bool sending, string tag)
        {
            if (ShowIO && !sending && !(message is NetworkStatusMessage))
            {
                var authentication = message.AuthenticationData != null ? "@" : " ";
                Trace(ShowIO, tag + ": " + (sending ? "<____" : "____>") + $" {authentication} [{message}]:",
                    ObjectDebugFormatter.ToDebugString(message));
            }
        }

        #endregion Debug Parameters

        #region Support

        protected void Trace(string message)
        {
            Trace(true, message);
        }
        protected void Highlight(string message, params object[] data)
        {
            Log.Create(LogSeverity.highlight)
                .WithHeader("[{0,-30}] {1}", this, message)
                .WithData(data)
                .Submit();
        }
        protected void ReportUnexpectedMessage(BRIVOTEC.Network.Message message)
        {
            Warning(true, "W4747-06: message [" + message + "] was unexpected and ignored.", Log.GetStackTrace());
        }
        #endregion Support

        #region Node

        #region Validation

        /// <summary>
        /// Subscribes CertificateSubjectChanged, so a subject change in the store makes the
        /// contingent repopulate and revalidate.
        /// </summary>
        private CertificateStore ValidateCertificateStore()
        {   // security certificates
            var cs = new CertificateStore { Tag = Tag };                                        // create the security certificate store
            cs.SubjectChanged += CertificateSubjectChanged;                                     // deferred event callback
            return cs;
        }

        /// <summary>
        /// The NodeSetChanged handler only queues an event. OnNodeSetChanged therefore runs later
        /// from the state machine, not inside the monitor's callback.
        /// </summary>
        private ContingentMonitor ValidateContingentMonitor()
        {
            var monitor = new ContingentMonitor(ContingentName, Address) { Tag = Tag };
            monitor.NodeSetChanged += (sender, args) =>                                         // subscribe to node injection event
                QueueEvent(new NodeSetChangedEvent());                                          // queue event on change
            return monitor;
        }
        /// <summary>
        /// First access also creates the contingent monitor. The node's own record is then
        /// registered as offering the contingent's service.
        /// </summary>
        private IContingentNodeMonitor ValidateSelf()
        {   // contingent monitor for local (self) node only
            var self = Contingent.AcquireMonitor(Address);                                      // allocate node record
            self.RegisterService(ContingentName);
            return self;
        }
        /// <summary>
        /// Builds a self-issued certificate from the key pair and registers it in the store.
        /// AcceptInjection and RecoveryInitiate later look up InstanceSubject there.
        /// </summary>
        private BRIVOTEC.Security.Data.Certificate ValidateInstanceCertificate()
        {                                                               // instance certificate
            var subject = Security.CreateSubject(NetworkName, PublicKey);                       // create the signatory subject
            var instancecert = Security.CreateCertificate(InstanceKeyPair, subject, CertificateDisposition.Active); // create an attached certificate, activated for signature checking
            Trace(ShowSecurity, "M4060-02: instance certificate [" + instancecert + "] created:", ObjectDebugFormatter.ToDebugString(instancecert));
            CS.RegisterCertificate(instancecert);                                               // register our own certificate with the store for subsequent signing

            return instancecert;
        }

        #endregion Validation

        #region State-machine support

        /// <summary>
        /// Acquires the sender's monitor and the input's ticket, then lets the protected Transact
        /// fill the context. Each reply then passes through OnBeforeSend before the context's
        /// output is returned; the empty Dispose leaves that output intact.
        /// </summary>
        public IEnumerable<BRIVOTEC.Network.Message> Transact(BRIVOTEC.Network.Message input)
        {
            TraceIO(input, false, "M4058-19");
            var monitor = Contingent.AcquireMonitor(input.Sender);
            var ticket = GetMessageTicket(input);
            using var context = new TransactContext(input, monitor, ticket);
            {                                                                                   // transact using updated monitor
                Transact(context);                                                              // process the users response
                var output = context.Output;
                foreach (var message in output)
                    OnBeforeSend(message);
                return output;
            }
        }

        /// <summary>
        /// A state that holds a master list adds its key to the urn and reports the node's position
        /// in that list to the refresh monitor. A Discarded state removes the key. In every case,
        /// any other state included, the distributed state is written to the repository.
        /// </summary>
        public void CaptureMasterList(IDistributedState ds)
        {   // should be for the local state machine.  Invalid argument not checked.
            if (ds.State is ConsensusStateWithMasterList state)                                             // in the replicating state
            {
                InsertUrn(ds.Key);
                RefreshMonitor.Captured(state.ML, ds.LocalScore, state.ML.IndexOf(Address)); // capture key
            }
            else if (ds.State is Discarded)
            {
                DeleteUrn(ds.Key);
                RefreshMonitor.Discarded(ds.Key);
            }

            DSR.Write(ds);                      // update all persistent fields
        }

        public IEnumerable<AttachResult> CaptureAttachments(IDistributedState ds, IEnumerable<AttachParameters> attachments)
        {
            var ctx = CreateCallContext();                                                      // create local call context
            return DSR.WriteAttachments(ds, ctx, attachments);                                 // write to PUB store
        }
        public IEnumerable<AttachResult> ReadAttachments(IDistributedState ds, QueryParameters query)
        {
            var ctx = CreateCallContext();                                                      // create local call context
            return DSR.ReadAttachments(ds, ctx, query);                                        // read from PUB store
        }

        /// <summary>
        /// Skips a null routing and skips the node's own address, whose route InsertUrn, DeleteUrn
        /// and OnEnterState maintain. Returns the routing table's result, or false when skipped.
        /// </summary>
        public bool UpdateRemoteRoute(NetworkAddress address, RoutingVector routing)
        {
            var updated = false;
            if (routing != null && !Address.Equals(address))
                updated = RT.UpdateRoute(address, routing);
            return updated;
        }

        #endregion State-machine support

        #region Replication

        /// <summary>
        /// Queues a pull event with a single observer built on the replication context. The
        /// returned task belongs to the event and finishes when replication completes or fails to
        /// queue.
        /// </summary>
        public virtual Task<ConsensusReplicationResult> PullReplication(IDistributedState ds)
        {
            if (EnableReplication)
            {
                var replctx = CreateReplicationContext(ds);
                var trigger = new ReplicationEvent(ds, false).WithObserver(new PullReplicationObserver(replctx));
                return QueueEvent(trigger).Task;
            }
            Warning(true, "W4756-16: CUBE node PULL replication [" + ds + "] not enabled.");
            return Task.FromResult(new ConsensusReplicationResult());
        }

        /// <summary>
        /// Creates one push observer for each master after the first, each given the distributed
        /// state's last-modified time for that member. The event then goes through the same queue
        /// as pull.
        /// </summary>
        public virtual Task PushReplication(IDistributedState ds)
        {
            if (EnableReplication)
            {
                var replctx = CreateReplicationContext(ds);
                var observers = replctx.MasterList.Members.Skip(1).Select(
                    m => new PushReplicationObserver(replctx, m, ds.GetLastModified(m)));
                var trigger = new ReplicationEvent(ds, true).WithObservers(observers);
                return QueueEvent(trigger).Task;
            }
            Warning(true, "W4756-15: CUBE node PUSH replication [" + ds + "] not enabled.");
            return Task.FromResult(new ConsensusReplicationResult());
        }

        /// <summary>
        /// Tests the input's type in order and handles the first match. Failure reports go to the
        /// distributed state cache, and the messages it returns become replies. Any other non-null
        /// input is only traced and gets no reply.
        /// </summary>
        protected virtual void Transact(TransactContext context)
        {
            var input = context.Input;
            if (input is KeyMessage key)
            {
                ReceiveKeyMessage(context, key);
                return;
            }
            if (input is StatusMessage status)
            {
                Receive_STATUS(context, status);
                return;
            }
            if (input is CertificateMessage certificate)
            {
                Receive_CERTIFICATE(context, certificate);
                return;
            }
            if (input is SynchronizeMessage sync)
            {
                Receive_SYNCHRONIZE(context, sync);
                return;
            }
            if (input is FailureMessage failure)
            {
                context.Send(DSM.Dispatch(new Report(failure)));
                return;
            }
            if (input != null)
            {
                Trace("W3945-03: message [" + input + "] was not accepted.");
            }
        }

        #endregion Replication

        #region Connection and disconnection

        /// <summary>
        /// Returns no ticket by default, so queries and attachments run under an anonymous
        /// authorization ticket unless a subclass overrides this.
        /// </summary>
        protected virtual IContingentAccessTicket GetMessageTicket(BRIVOTEC.Network.Message request)
        {
            return null;
        }

        #endregion Connection and disconnection

        #region State machine

        /// <summary>
        /// Copies the handler before the null check and raises it through the deferred worker. UI
        /// subscribers therefore run outside the state-machine call, and they receive null event
        /// args.
        /// </summary>
        protected override void OnStateChanged(StateBase sold, StateBase snew)
        {
            base.OnStateChanged(sold, snew);

            var stateevent = StateChanged;
            if (stateevent != null)                                                             // raise event
                DeferredCompletionWorker.Instance.QueueWork(() => stateevent(this, null));      // queue state change on EVENT work module
        }

        /// <summary>
        /// Leaving Ready resets the contingent's synchronization bookkeeping.
        /// </summary>
        protected override void OnExitState(StateBase sold)
        {   // called for ANY -> mynext
            base.OnExitState(sold);

            if (sold is Ready)
            {   // ready, so that can't be undone.
                Contingent.ResetSynchronization();
            }
        }

        protected override void OnEnterState(StateBase snew)
        {   // called for current -> mynext
            base.OnEnterState(snew);                                                            // log all state changes to database

            // Queues the start event instead of loading here, so the database load runs as a
            // separate event after the state change finishes.
            if (snew is Loading)
            {
                QueueEvent(new LoadDatabaseStartEvent());
            }
            else if (snew is Ready)
            {
                // On entering Ready, the node's own route is set from the urn, which loading and
                // recovery may have changed.
                RT.UpdateRoute(Address, Urn.Routing);                                            // update the route to us from instance
                Trace(ShowLoading, "M3960-02: ready " + Urn.Count + " consensus-keys active.");
            }
        }

        #region Event handlers
        // Note: event handlers are run synchronously from the main state-machine and must complete quickly.
        #region Load

        private void ProcessLoadDatabaseStart(LoadDatabaseStartEvent e)
        {
            // Loads the node's setup data, passing LoadConsensusKeyFromDB as the per-key callback,
            // then queues LoadDatabaseCompleteEvent. Outside Loading the event is reported as
            // unhandled. Any exception, one thrown by the callback included, becomes a queued
            // ErrorEvent.
            try
            {
                if (State is Loading)
                {                                                                               // reset state to load on ARP database failover reassignment
                    SetupData = Database.LoadNode(Address, LoadConsensusKeyFromDB);             // load distributed consensus keys (transfer operation should happen here)
                    Trace(ShowLoading, "M3960-03: found " + Urn.Count +
                        " consensus-keys, last master-timestamp " + SetupData.LastRTS.ToString("O") + ".");
                    QueueEvent(new LoadDatabaseCompleteEvent());
                }
                else
                    ReportUnhandledEvent(e);
            }
            catch (Exception error)
            {
                QueueEvent(new ErrorEvent(error));
            }
        }

        private void ProcessLoadDatabaseComplete(LoadDatabaseCompleteEvent e)
        {
            try
            {
                // Adds the key derived from the node's own address to the urn and tells the
                // refresh monitor that loading is done. It then calls OnLoadingCompleted, which
                // moves to Injection by default.
                if (State is Loading)
                {
                    InsertUrn((ConsensusKeyFactory.FromNetworkAddress(Address)));
                    RefreshMonitor.LoadingCompleted(Address, Routing);
                    OnLoadingCompleted();
                }
                else
                    ReportUnhandledEvent(e);
            }
            catch (Exception error)
            {
                QueueEvent(new ErrorEvent(error));
            }
        }

        #endregion Load
        #region Replication event

        private void ProcessNodeSetChanged(NodeSetChangedEvent e)
        {
            OnNodeSetChanged();
        }

        private void ProcessContingentSynchronized(ContingentSynchronizedEvent e)
        {
            // Only Recovery moves to Ready on this event. In Ready or any other state the event is
            // reported as unhandled.
            if (State is Recovery)
            {
                SetState(new Ready());
            }
            else
                ReportUnhandledEvent(e);
        }
        /// <summary>
        /// Enqueues the event and starts the oldest waiting one. If either step throws, the event's
        /// task is completed with that error so its awaiter is not left waiting.
        /// </summary>
        private void ProcessReplication(ReplicationEvent e)
        {
            var queued = false;                                                                 // flag
            Exception error = null;                                                             // queueing Exception error

            try
            {
                _replqueue.Enqueue(e);
                ReplicationFlush();
                queued = true;                                                                  // we have queued something.
            }
            catch (Exception caught)
            {
                error = caught;                                                                 // send event
            }
            if (!queued)                                                                        // if we didn't queue anything
                e.Complete(error);                                                              // its an error
        }

        /// <summary>
        /// Logs the outcome, then tries to start another queued event.
        /// </summary>
        private void ProcessReplicationComplete(ReplicationCompleteEvent e)
        {
            ReplicationComplete(e.Trigger, e.Error);
            ReplicationFlush();
        }

        #endregion Replication event

        #endregion Event handlers

        /// <summary>
        /// Urn.Insert and Urn.Delete report whether the urn changed, and the node's own route is
        /// refreshed only when it did.
        /// </summary>
        private void InsertUrn(ConsensusKey key)
        { // insert and update if necessary
            if (Urn.Insert(key))
                RT.UpdateRoute(Address, Urn.Routing);                                            // update the route to us from instance
        }
        private void DeleteUrn(ConsensusKey key)
        { // delete and update if necessary
            if (Urn.Delete(key))
                RT.UpdateRoute(Address, Urn.Routing);                                            // update the route to us from instance
        }
        #region Callbacks

        protected virtual void OnLoadingCompleted()
        {
            SetState(new Injection());
        }

        /// <summary>
        /// The refresh monitor hears only about keys that were not already in the urn. A call in
        /// any state other than Loading throws, and ProcessLoadDatabaseStart turns that into an
        /// ErrorEvent.
        /// </summary>
        private void LoadConsensusKeyFromDB(ConsensusKeySetupData masterdata)
        {
            if (State is Loading)
            {
                if (Urn.Insert(masterdata.Key))
                    RefreshMonitor.Detected(masterdata);
            }
            else
                throw new InvalidOperationException("E3957-02: loading not allowed in state [" + State + "].");
        }

        /// <summary>
        /// The sender's own certificate is imported here only for a non-injection status, because
        /// Receive_INJECTION imports it itself and answers a bad one with a failure report. Peer
        /// certificates are imported first, so the injection and recovery handlers can see them. An
        /// invalid certificate throws out of Transact.
        /// </summary>
        private void Receive_STATUS(TransactContext context, StatusMessage status)
        {
            // Intent is a flag set, so one status can ask for both injection and recovery. When it
            // does, both handlers run, injection first.
            var isinjection = (status.Intent & StatusIntent.Injection) != 0;
            var isrecovery = (status.Intent & StatusIntent.Recovery) != 0;

            if (!isinjection)                                                                   // if not an injection
            {
                if (status.Certificate is BRIVOTEC.Security.Data.Certificate certificate)                                                // if included
                    ImportCertificate(certificate);                                                   // import client certificate if included
            }
            if (status.OtherCertificates is Certificate[] certificates)
            { // import the peer certificates
                foreach (var cert in certificates)
                    ImportCertificate(cert);
            }

            if (isinjection)
                Receive_INJECTION(context, status);

            if (isrecovery)                                                                     // connect to peers
                Receive_RECOVERY(context, status);

            UpdateRemoteRoute(status.Sender, status.Routing);					                // check and update if necessary

            // A sender that is neither a member nor assigned the service, and that sends no
            // intent, triggers OnNodeJoined.
            if (!context.Node.IsMember && !context.Node.IsServiceAssigned && status.Intent == StatusIntent.None)
            {
                OnNodeJoined(context);                                                          // trigger events
            }
        }

        protected virtual void OnNodeJoined(TransactContext context)
        {
        }

        /// <summary>
        /// Marks each outgoing status that has an intent as pending on its recipient's monitor.
        /// Receive_CERTIFICATE and Receive_SYNCHRONIZE later check this pending mark through
        /// ClearPending_STATUS. Statuses with no intent are not marked.
        /// </summary>
        protected virtual void OnBeforeSend(BRIVOTEC.Network.Message message)
        {
            if (message is StatusMessage status && status.Intent != StatusIntent.None)
            {
                var node = Contingent.AcquireMonitor(message.Recipient);
                node?.SetStatusPending(status);
            }
            TraceIO(message, true, "M4058-20");
        }

        /// <summary>
        /// In Ready, true moves the node to Disabled and false does nothing. In Disabled, false
        /// throws NotSupportedException. In any other state the value is ignored.
        /// </summary>
        private void SetDisabled(bool isdisabled)
        {
            if (State is Ready)
            {
                if (isdisabled)
                    SetState(new Disabled());
                return;
            }
            if (State is Disabled)
            {
                if (!isdisabled)
                    throw new NotSupportedException("E4069-12: TODO: reenable node.");
                return;
            }
            return;
        }

        protected virtual void OnNodeSetChanged()
        {
        }

        #endregion Callbacks

        /// <summary>
        /// Fills only the timestamp, sender and recipient; a null node leaves the recipient null.
        /// Callers set the intent, certificates and routing themselves.
        /// </summary>
        protected StatusMessage CreateStatusMessageBare(IContingentNodeMonitor node)
        {
            var status = new StatusMessage
            {
                Timestamp = TimestampFactory.GetNextTimestamp(),
                Recipient = node?.Address,
                Sender = Address,
            };
            return status;
        }

        /// <summary>
        /// In Setup or Injection the status asks for injection and carries the instance
        /// certificate. In Recovery or Ready, a member peer gets no intent plus the node's routing,
        /// while a non-member gets the injection request; node must be non-null there. Any other
        /// state sends no intent.
        /// </summary>
        protected StatusMessage CreateStatusMessage(IContingentNodeMonitor node, DateTime lastrts = default)
        {
            var status = CreateStatusMessageBare(node);
            if (State is Setup || State is Injection)
            {                                                                                   // either setup or injection
                status.Intent = StatusIntent.Injection;
                status.Certificate = InstanceCertificate;
            }
            else if (State is Recovery || State is Ready)
            {
                if (node.IsMember)
                {
                    status.Intent = StatusIntent.None;
                    status.Routing = Urn.Routing;
                }
                else
                {
                    status.Intent = StatusIntent.Injection;
                    status.Certificate = InstanceCertificate;
                }
            }
            else
            {
                status.Intent = StatusIntent.None;
            }

            return status;
        }

        /// <summary>
        /// Throws BadCertificateException for any result other than Valid from the security
        /// provider. Returns the store's registration result, and traces only when that result is
        /// true.
        /// </summary>
        private bool ImportCertificate(BRIVOTEC.Security.Data.Certificate certificate)
        {
            var validationresult = Security.ValidateCertificate(certificate);
            if (validationresult != CertificateValidationResult.Valid)
                throw new BadCertificateException("E4068-13: certificate [" + certificate + "] was not accepted (" +
                    validationresult + ").");

            var imported = CS.RegisterCertificate(certificate);
            if (imported)
                Trace(ShowSecurity, "M4747-08: certificate [" + certificate.Subject + "] import:", ObjectDebugFormatter.ToDebugString(certificate));
            return imported; ;
        }

        /// <summary>
        /// Reuses the certificate for subject that was signed by the instance subject when its
        /// disposition matches. Otherwise a new certificate is signed with the instance key pair,
        /// reported to the security monitor and registered.
        /// </summary>
        private Certificate IssueCertificate(Subject subject, CertificateDisposition disposition = CertificateDisposition.Active)
        {
            var cert = CS.LookupCertificate(subject, InstanceSubject);                       // lookup the certificate signed by the active store
            if (cert == null || cert.Disposition != disposition)
            {                                                                                   // store the authorized certificate (ACTIVE) with self signature
                cert = Security.CreateCertificate(InstanceKeyPair, subject, disposition);      // issue the certificate
                CUBESecurityMonitor.Report(SecurityEventCode.NodeContingentCertIssued, cert, this);
                CS.RegisterCertificate(cert);
            }
            return cert;
        }

        // Note: called on arb
        private void CertificateSubjectChanged(object sender, CertificateStoreEventArgs args)
        {
            Contingent.Populate(args.Status);                                               // populate nodes based on security
            Contingent.Revalidate(CS);                                                      // nobody initiates this.
        }

        /// <summary>
        /// Makes sure every member node in the contingent has an active certificate signed by this
        /// node.
        /// </summary>
        private void IssuePeerCertificates()
        {
            var members = Contingent.Nodes.Where(n => n.IsMember);
            foreach (var member in members)
            {   // issue a certificate for each peer.
                var cert = IssueCertificate(member.Subject);
            }
        }

        /// <summary>
        /// Any failure, whether the certificate is missing or rejected, is logged and answered with
        /// a CertificateRejected failure report. The sender therefore always gets exactly one
        /// response.
        /// </summary>
        private void Receive_INJECTION(TransactContext context, StatusMessage status)
        {
            BRIVOTEC.Network.Message response;
            var node = context.Node;

            try
            {
                if (status.Certificate is BRIVOTEC.Security.Data.Certificate cert)
                {
                    ImportCertificate(cert);                                                          // throws Exception
                    response = AcceptInjection(node, status);                                   // generate the response
                }
                else                                                                            // no certificate
                {
                    throw new ArgumentException("E3956-13: injection certificate required.");
                }
            }
            catch (Exception error)
            {
                error = error.PruneToSignificant();
                Warning(true, "W4745-02: injection requestion failed:", error);
                response = MessageFactory.CreateFailureReport(this, status.Sender,
                    FailureReasonCode.CertificateRejected, error.Message);
            }
            context.Send(response);                                                         // send response
        }

        /// <summary>
        /// The reply carries the client's active certificate issued by this node, the node's own
        /// certificate and its peer certificates. It echoes the status timestamp as
        /// RequestTimestamp.
        /// </summary>
        private CertificateMessage AcceptInjection(IContingentNodeMonitor node, StatusMessage status)
        {
            var client = node.Subject;
            var certificates = new List<Certificate>();
            var authcert = IssueCertificate(client);                                            // active certificate
            certificates.Add(authcert);                                                         // add only the active certificate
            certificates.Add(CS.LookupSubjectCertificate(InstanceSubject));                     // add instance certificate
            certificates.AddRange(CS.GetPeerCertificates(InstanceSubject));                     // add peer certificates

            var message = new CertificateMessage
            {
                RequestTimestamp = status.Timestamp,
                Recipient = node.Address,
                Sender = Address,
                Certificates = certificates.ToArray()
            };
            Trace(ShowSecurity, "M4061-02: CUBE consensus NODE certificate for [" + client + "] signer [" + InstanceSubject + "] created:",
                ObjectDebugFormatter.ToDebugString(message));

            return message;
        }

        /// <summary>
        /// Accepted only when it clears a pending status for the sending node. Once no status is
        /// pending anywhere in the contingent, revalidation runs before and after peer certificates
        /// are issued, since issuing adds certificates to scan. An injecting node that is now a
        /// member moves to Recovery. In Recovery or Ready, synchronization then starts with the
        /// peers that need it.
        /// </summary>
        private void Receive_CERTIFICATE(TransactContext context, CertificateMessage message)
        {
            if (context.Node.ClearPending_STATUS(message))
            {
                var certs = message.Certificates ?? new Certificate[0];
                foreach (var cert in certs)
                {
                    var validated = Security.LoadCertificate(cert);                             // will throw on any error
                    ImportCertificate(validated);
                }
                if (!Contingent.IsStatusPending)
                {
                    Contingent.Revalidate(CS);                                                  // scan for new nodes based on import
                    IssuePeerCertificates();                                                    // issue certificates for each member peer.
                    Contingent.Revalidate(CS);                                                  // scan again based on issue
                    if (State is Injection)
                    {
                        Trace(ShowState, "M4749-08: CUBE node " + Address + " contingent INJECTION completed ...");
                        if (Self.IsMember)
                        {
                            SetState(new Recovery());                                           // now we are setup, move to recovery      
                        }
                    }
                }

                if ((State is Recovery || State is Ready))
                {
                    RecoveryInitiate(context);                                                 // recover node urn with our peers
                }

            }
            else
            {
                ReportUnexpectedMessage(message);
            }
        }

        /// <summary>
        /// The Select is lazy, so StartSynchronization and message building run while context.Send
        /// enumerates it, once for each node that ShouldSynchronizationBeStarted picks. Each status
        /// asks for recovery and meshing and carries the setup LastRTS, the instance certificate
        /// and the peer certificates. SetupData must already be loaded.
        /// </summary>
        protected void RecoveryInitiate(TransactContext context)
        {
            var startup = Contingent.Nodes.Where(n => n.ShouldSynchronizationBeStarted()).ToArray();// for all nodes
            var rts = SetupData.LastRTS;
            var syncs = startup.Select(node =>
            {
                node.StartSynchronization(rts);                                                 // move STATUS to SYNCHRONIZE, start timer
                var status = CreateStatusMessageBare(node);                                     // create status message
                status.Intent = StatusIntent.Recovery;                                          // also recovering node urns
                status.LastRTS = rts;
                status.Certificate = CS.LookupSubjectCertificate(InstanceSubject);              // add in the instance certificate
                status.Intent |= StatusIntent.Meshing;
                status.OtherCertificates = CS.GetPeerCertificates(InstanceSubject);              // add in the peer certificates
                Trace(ShowSynchronization, "SSSSS start " + node.Address + " after " + rts.ToString("O"));
                return status;
            });
            context.Send(syncs);                                                       // send sync to nodes that haven't started
        }

        /// <summary>
        /// A missing Lost list becomes an empty array, so ApplySynchronization can loop over it and
        /// count it without null checks.
        /// </summary>
        private SynchronizationData ValidateSynchronization(SynchronizeMessage message)
        {
            var data = new SynchronizationData
            {
                LastTimestamp = message.Last,
                LostConsensusKeys = message.Lost ?? new ConsensusKey[0],
            };
            return data;
        }

        /// <summary>
        /// Only keys actually removed from the urn are marked lost in the repository and the
        /// refresh monitor, and only they are counted. For example, 3 lost keys of which 2 were in
        /// the urn traces "apply 2 of 3".
        /// </summary>
        private void ApplySynchronization(IContingentNodeMonitor node, SynchronizationData data)
        {
            var remov = 0;
            node.SetLastRTS(data);                                                              // cached LastRTS from peer
            foreach (var lost in data.LostConsensusKeys)
            {
                if (Urn.Delete(lost))                                                   // remove if the SN should be in urn
                {
                    DSR.Loose(lost);
                    RefreshMonitor.Lost(lost);
                    remov++;
                }
            }
            Trace(ShowSynchronization, "SSSSS apply " + remov + " of " + data.LostConsensusKeys.Length + " from " + node.Address +
                ", now " + Urn.Count + " keys in urn.");
        }

        private void Receive_RECOVERY(TransactContext context, StatusMessage status)
        {   // the loss list from peer (P) is persistently cached in the node (N) here; this will survive N reboot.
            var node = context.Node;
            // The database works out, from the peer's LastRTS, the last timestamp and the lost
            // keys to report. The reply always carries this node's routing, and it adds the
            // certificate only when meshing is requested.
            var result = Database.Synchronize(Address, node.Address,
                status.LastRTS);                                                                // using database for persistence
            var response = new SynchronizeMessage
            {
                RequestTimestamp = status.Timestamp,
                Recipient = node.Address,
                Sender = Address,
                Last = result.LastTimestamp,
                Lost = result.LostConsensusKeys,
            };
            if (status.Intent.HasFlag(StatusIntent.Meshing))
            {                                                                                   // if requested add in the certificate
                response.Certificate = CS.LookupSubjectCertificate(InstanceSubject);
            }
            response.Routing = Routing;
            context.Send(response);
        }

        /// <summary>
        /// Accepted only after it clears the node's pending status. In Recovery it applies the
        /// peer's lost keys and route, and the reply depends on that peer's synchronization state.
        /// In Ready it only answers with routing.
        /// </summary>
        private void Receive_SYNCHRONIZE(TransactContext context, SynchronizeMessage message)
        {
            StatusMessage reply = null;
            var node = context.Node;
            if (node.ClearPending_STATUS(message))
            {                                                                                   // expect only one status per peer
                if (State is Recovery)
                {
                    var cert = message.Certificate;
                    if (cert != null)
                        ImportCertificate(cert);                                              // maybe new, but it will be nothing.
                    var data = ValidateSynchronization(message);
                    if (data != null)
                    {
                        ApplySynchronization(node, data);
                    }
                    else
                        Warning(true, "W4747-05: synchronization data missing or invalid.");
                    UpdateRemoteRoute(message.Sender, message.Routing);                         // update the remote nodes route

                    // Synchronization is checked before this peer's reply is built. The move to
                    // Ready is only queued, so it happens after this message has been handled. If
                    // the contingent is not synchronized and no status is pending anywhere,
                    // synchronization is started with more peers.
                    if (Contingent.IsSynchronized)
                    {
                        QueueEvent(new ContingentSynchronizedEvent());                                 // trigger synchronization
                    }
                    else if (!Contingent.IsStatusPending)
                    {                                                                           // no sync needed, but continue epidemic ?
                        RecoveryInitiate(context);
                    }
                    // Pending sends another recovery status whose LastRTS is the later of the
                    // peer's cached value and the setup value. Completed sends a final bare status
                    // with routing. Any other state gets no reply.
                    switch (node.Synchronization)
                    {
                        default:
                            Warning(true, "W4069-13: message [" + message + "] was not replied.");
                            break;

                        case SynchronizationState.Pending:
                            Trace(ShowSynchronization, "SSSSS continue " + node.Address + " after " + node.LastRTS.ToString("O"));
                            reply = CreateStatusMessageBare(node);
                            reply.Intent = StatusIntent.Recovery;                               // also recovering node urns
                            reply.LastRTS = ComputeLastRTS(node.LastRTS);                     // start with cached rts from peer (last use)
                            break;

                        case SynchronizationState.Completed:
                            reply = CreateStatusMessageBare(node);                              // final message, no point in updating LastRTS
                            reply.Routing = Routing;
                            break;
                    }
                }
                else if (State is Ready)
                {
                    reply = CreateStatusMessageBare(node);                                      // now send the routing
                    reply.Routing = Routing;
                }
                else
                {
                    Warning(true, "W4770-14: @Receive_SYNCHRONIZE not in state [" + State + "].");
                    ReportUnexpectedMessage(message);
                }
            }
            else
            {
                ReportUnexpectedMessage(message);
            }
            // reply stays null on every path that only warns, so nothing is sent on those paths.
            if (reply != null)
                context.Send(reply);
        }

        #endregion State-machine support


        /// <summary>
        /// A null key throws ArgumentException out of Transact. Outside Ready, the sender gets a
        /// NodeUnavailable failure report.
        /// </summary>
        private void ReceiveKeyMessage(TransactContext context, KeyMessage message)
        {
            CheckArgument(message.Key != null, "E4082-01: message [" + message + "] consensus-key required.");
            if (State is Ready)
            {
                // this call could take some time as all tasks for the document are processed.
                var ds = DSM.Acquire(message.Key);
                // Release runs in finally, so the distributed state's messages are added to the
                // context even when a handler throws; the exception still propagates afterwards.
                try
                {
                    ds.Acquire();
                    // The first matching message type wins. Any other key message throws
                    // InvalidOperationException.
                    if (message is InsertRequest check)
                        ds.ReceiveInsert(check);
                    else if (message is CongregateMessage attach)
                        ds.ReceiveCongregate(attach);
                    else if (message is MasterMessage ratify)
                        Receive_MASTER(context, ds, ratify);
                    else if (message is QueryMessage search)
                        Receive_QUERY(context, ds, search);
                    else if (message is AttachMessage install)
                        Receive_ATTACH(context, ds, install);
                    else
                        throw new InvalidOperationException("E3964-05: message [" + message + "] unexpected.");
                }
                finally
                {
                    context.Send(ds.Release());
                }
                return;
            }
            Trace("W3954-01: CUBE consensus node is not ready, message [" + message + "] rejected.");
            context.Send(MessageFactory.CreateFailureReport(this, message.Sender, FailureReasonCode.NodeUnavailable,
                "E3948-06: CUBE node " + Address + " is not ready."));
        }

        private void Receive_MASTER(TransactContext context, IDistributedState ds, MasterMessage master)
        {
            ds.ReceiveMaster(master);
        }

        /// <summary>
        /// Reads attachments under the caller's ticket and replies with a query response.
        /// </summary>
        private void Receive_QUERY(TransactContext context, IDistributedState ds, QueryMessage request)
        {
            var ctx = CreateCallContext(context.Ticket);
            var results = DSR.ReadAttachments(ds, ctx, request.Parameters);               // all results
            var response = MessageFactory.CreateQueryResponse(request, results);            // (3.b) - query response
            context.Send(response);
        }

        /// <summary>
        /// Only a distributed state in the Master state accepts attachments; otherwise
        /// VerificationException is thrown before anything is written.
        /// </summary>
        private void Receive_ATTACH(TransactContext context, IDistributedState ds, AttachMessage request)
        {
            if (!(ds.State is Master))
            {
                throw new VerificationException("E4081-10: CUBE message ATTACH was not accepted in [" + State + "] state.");
            }

            var response = new AttachMessage
            {
                RequestTimestamp = request.Timestamp,
                Recipient = request.Sender,
                Sender = request.Recipient,
                Key = ds.Key
            };
            var ctx = CreateCallContext(context.Ticket);                                    // create context
            response.Results = DSR.WriteAttachments(ds, ctx, request.Radicals)              // attach all to PUB store
                .ToList();

            // The latest UpdateTime among the written attachments becomes the state's
            // last-modified time before replication is pushed. For example, updates at 10:00 and
            // 10:02 record 10:02.
            var lastmodifiedLocal = response.Results.Select(e => e.UpdateTime).Max();
            ds.UpdateLastModifiedAttachment(lastmodifiedLocal);                              // update LastModified PERSISTENT

            // The push task is not awaited, so the attach response is sent back without waiting
            // for the peers.
            PushReplication(ds);

            context.Send(response);                                                        // the attach response
        }

        #region Replication

        protected virtual void OnObserverStart(IReplicationObserver observer)
        {
        }

        protected virtual void OnObserverComplete(IReplicationObserver observer)
        {
        }

        /// <summary>
        /// Calls OnObserverStart for every observer, then starts all observers together and waits
        /// for all of them before aggregating the results.
        /// </summary>
        private async Task<ConsensusReplicationResult> ReplicationStart(ReplicationEvent e)
        {
            Trace(ShowReplication, "M4755-53: CUBE replication " + (e.Push ? "PUSH" : "PULL") + " start ...");
            foreach (var o in e.Observers)
            {
                OnObserverStart(o);
            }
            var results = await Task.WhenAll(e.Observers.Select(o => o.Start()));
            return ReplicationResultsAggregate(results);                                        // check results.
        }

        /// <summary>
        /// Returns the first result in the observers' enumeration order; the other results are not
        /// examined.
        /// </summary>
        private ConsensusReplicationResult ReplicationResultsAggregate(ConsensusReplicationResult[] results)
        {
            return results.First();
        }

        /// <summary>
        /// Runs as a task continuation outside the state machine, so it only queues a
        /// ReplicationCompleteEvent. A faulted task yields its AggregateException and a null
        /// result.
        /// </summary>
        private void ReplicationEnd(ReplicationEvent e, Task<ConsensusReplicationResult> t)
        {
            Exception error = null;
            ConsensusReplicationResult result = null;
            if (t.Exception != null)
                error = t.Exception;
            else
                result = t.Result;
            QueueEvent(new ReplicationCompleteEvent(e, result, error));
        }

        /// <summary>
        /// Failures are pruned and logged as warnings. Success is traced with the record count
        /// stored on the event.
        /// </summary>
        private void ReplicationComplete(ReplicationEvent e, Exception error)
        {
            if (error != null)
            {
                error = error.PruneToSignificant();
                Warning(true, "M4755-03: CUBE replication " + (e.Push ? "PUSH" : "PULL") + " failed: " + error.Message, error);
            }
            else
                Trace(Verbose, "W4755-04: CUBE replication [" + e.ML +
                    "] completed " + e.Result.NumberOfRecords + " record(s):", ObjectDebugFormatter.ToDebugString(e.Result));
        }

        /// <summary>
        /// Starts at most one queued event per call. A failure while starting is queued as a
        /// completion event that carries the error.
        /// </summary>
        private void ReplicationFlush()
        {
            if (0 < _replqueue.Count)
            {                                                                                   // if more requests (possibly for other documents)
                var e = _replqueue.Dequeue();
                try
                {
                    var task = ReplicationStart(e);
                    task.ContinueWith(t => ReplicationEnd(e, t));
                }
                catch (Exception error)
                {
                    QueueEvent(new ReplicationCompleteEvent(e, null, error));
                }
            }
        }

        #endregion Replication

        /// <summary>
        /// A null ticket gives an "anonymous" user with no other fields set. Otherwise the ticket's
        /// user name and key identifier are copied, and this node's ToString becomes the origin.
        /// </summary>
        protected DRATAVEL.Security.IAuthorizationTicket CreateAuthorizationTicket(IContingentAccessTicket ticket)
        {
            var authticket = new AuthorizationTicket
            {
                UserName = ticket != null ? ticket.UserName : "anonymous",
            };
            if (ticket != null)
            {
                authticket.AuthenticationMethod = "access-ticket";
                authticket.KeyIdentifier = ticket.UserKey.KeyIdentifier;
                authticket.Origin = ToString();                                                 // this CUBE
                authticket.SessionIdentifier = "R4767-07:TODO:session-id";
            }
            return authticket;
        }

        #endregion Node

        #region Continuous Tasks

        /// <summary>
        /// Sends an insert request with no attachments for each key the refresh monitor picks.
        /// These requests go straight to the network, not through a transaction's output.
        /// </summary>
        private void BalancingTrigger()
        {
            var targets = RefreshMonitor.GetNextConsensusKeysToRefresh();                   // get next set of things to refresh
            foreach (var key in targets)
            {
                Trace(ShowTasks, "M3961-04: trigger refresh insert " + key + " ...");
                var request = MessageFactory.CreateInsertRequest(this, key, Address,
                    new AttachParameters[] { });
                SendToNetwork(request);
            }
        }

        /// <summary>
        /// Runs the cache's periodic work first, then the refresh inserts.
        /// </summary>
        public void PerformTasks()
        {
            DSM.PerformTasks();                                                                 // replication, convergence, etc.
            BalancingTrigger();
        }

        #endregion Continuous Tasks

        #region Debug Support
        /// <summary>
        /// A null message is replaced with a generic one before the exception is thrown.
        /// </summary>
        protected void CheckArgument(bool condition, string message)
        {
            if (!condition)
            {
                message = message ?? "E4082-02: argument check failed.";
                throw new ArgumentException(message);
            }
        }
        #endregion Debug Support

        /// <summary>
        /// Returns the later of the peer's cached LastRTS and the node's own setup value. For
        /// example, 10:05 against 10:00 gives 10:05, and 09:00 gives 10:00.
        /// </summary>
        private DateTime ComputeLastRTS(DateTime lastrts)
        {
            if (lastrts < SetupData.LastRTS)
                return SetupData.LastRTS;
            return lastrts;
        }
    }
}
