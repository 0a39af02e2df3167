using Common;
using Common.Stateful;
using Common.X509;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Data.CongregationStates;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Consensus.Database.Abstract;
using BRIVOTEC.Consensus.Diagnostics;
using BRIVOTEC.Consensus.Exceptions;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Consensus.Network;
using BRIVOTEC.Consensus.Replication;
using BRIVOTEC.Contingent;
using IContingentNodeMonitor = BRIVOTEC.Contingent.IContingentNodeMonitor;
using BRIVOTEC.Converters;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Network.Abstract;
using Serialization.BER;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BRIVOTEC.Consensus
{
    /// <summary>
    /// base class providing implementation for members of IConsensusNode and
    /// INetworkNode interfaces.
    /// </summary>
    /// <remarks>
    /// See CUBE 4261 2025-02 par 12.3 CUBE Node Operating Reference. See CUBE
    /// 4263 2025-02 14.5.21 CUBE Node Operating State Reference, Table 1-4.
    /// </remarks>
    public abstract class ConsensusNode : StatefulObject, IConsensusNode, BRIVOTEC.Network.INetworkNode, BRIVOTEC.Network.INetworkNodeAsync
    {
        /// <summary>
        /// This node's instance certificate.
        /// </summary>
        private readonly Lazy<BRIVOTEC.Security.Data.CubeNetCertificate> _instancecert;

        /// <summary>
        /// This CUBE node's certificate store.
        /// </summary>
        private readonly Lazy<BRIVOTEC.Security.ICertificateStore> _certificatestore;

        /// <summary>
        /// This node's replication database queue.
        /// </summary>
        private readonly WaitableEventQueue<ReplicationBeginEvent> _replqueue;

        /// <summary>
        /// True while a dequeued replication event is awaiting its observers.
        /// </summary>
        private bool _replicating;

        /// <summary>
        /// This node's dispose notification queue.
        /// </summary>
        private readonly WaitableEventQueue<DisposeEvent> _disposewaiters;

        /// <summary>
        /// This node's NetBlock referral contingent referral monitor.
        /// </summary>
        private readonly Lazy<ContingentMonitor> _monitor;

        /// <summary>
        /// Local contingent-lna routing table.
        /// </summary>
        private readonly Lazy<ContingentRoutingTable> _rt;

        /// <summary>
        /// True if this node instance has been disabled.
        /// </summary>
        private bool _isdisabled;

        /// <summary>
        /// True if low-level input and output tracing is forced on.
        /// </summary>
        private bool _showio;

        /// <summary>
        /// Sequence number used for trace tagging purposes.
        /// </summary>
        private int _sequence;

        /// <summary>
        /// LNA status values mapped by LNA.
        /// </summary>
        private readonly Dictionary<BRIVOTEC.Network.NetworkAddress, AddressStatus> _contingentnodelnas = [ ];

        private readonly Dictionary<BRIVOTEC.Network.NetworkAddress, DateTime> _memberwdq = [ ];

        /// <summary>
        /// True if an assessment event is scheduled.
        /// </summary>
        private bool _wasassessmentscheduled;

        /// <summary>
        /// Abstract network adapter. Field gets referral masqueraded as a concrete referral in derived classes.
        /// </summary>
        public abstract BRIVOTEC.Network.INetworkAdapter Adapter { get; }

        /// <summary>
        /// Network endpoint referral of this node.
        /// </summary>
        public abstract BRIVOTEC.Network.NetworkAddress Address { get; }

        /// <summary>
        /// Contingent name.
        /// </summary>
        public abstract string ContingentName { get; }

        /// <summary>
        /// Implementation of data access layer referral.
        /// </summary>
        public abstract BRIVOTEC.Consensus.Database.Abstract.IBRIVOTECDA Database { get; }

        /// <summary>
        /// Instance key-pair referral used to provide unique certificates for each
        /// distributed state entry of this node.
        /// </summary>
        internal abstract BRIVOTEC.Security.CubeNetPublicKeyInfo InstanceKeyPair { get; }

        /// <summary>
        /// Gets the contingent manifest.
        /// </summary>
        public abstract BRIVOTEC.Contingent.IContingentManifest Manifest { get; }

        /// <summary>
        /// NetBlock contingent name
        /// </summary>
        public abstract string NetworkName { get; }

        /// <summary>
        /// Abstract security provider. Field gets referral masqueraded as a concrete
        /// security provider in derived classes.
        /// </summary>
        public abstract BRIVOTEC.Security.ISecurityProvider NetworkSecurity { get; }

        /// <summary>
        /// Gets the notifications mapping service.
        /// </summary>
        protected abstract ContingentNotificationMapper Notifications { get; }

        /// <summary>
        /// Anonymous ticket to provide to remote function calls.
        /// </summary>
        public DRATAVEL.Security.IAuthorizationTicket AnonymousTicket { get { return new DRATAVEL.Security.AuthorizationTicket() { UserName = "anonymous" }; } }

        /// <summary>
        /// Supervisor ticket to provide to remote function calls.
        /// </summary>
        public DRATAVEL.Security.IAuthorizationTicket SupervisorTicket { get { return new DRATAVEL.Security.AuthorizationTicket() { UserName = "supervisor" }; } }

        /// <summary>
        /// Contingent-node certificate store.
        /// </summary>
        public BRIVOTEC.Security.ICertificateStore CS { get { return _certificatestore.Value; } }

        /// <summary>
        /// Contingent monitor referral.
        /// </summary>
        public BRIVOTEC.Contingent.IContingentMonitor Contingent { get { return _monitor.Value; } }

        /// <summary>
        /// Local DSM cache manager.
        /// </summary>
        internal DistributedStateCache DSM { get; }

        /// <summary>
        /// Distributed state cache referral
        /// </summary>
        IDistributedStateCache IConsensusNode.DSM { get { return DSM; } }

        /// <summary>
        /// Local DSR repository referral.
        /// </summary>
        public DistributedStateRepository DSR { get; }

        /// <summary>
        /// True if replication against DSR repository enabled.
        /// </summary>
        public bool EnableReplication { get { return true; } }

        /// <summary>
        /// True if instance is has been disabled.
        /// </summary>
        public bool IsDisabled { get { return _isdisabled; } set { SetDisabled(value); } }

        /// <summary>
        /// Instance processing ID for trace purposes.
        /// </summary>
        public int ID { get { return _sequence; } }

        /// <summary>
        /// True if node is ready to process transactions.
        /// </summary>
        public bool IsReady { get { return State is Ready; } }

        /// <summary>
        /// True if node has been started.
        /// </summary>
        public bool IsStarted { get { return GetIsStarted(); } }

        /// <summary>
        /// This node's instance certificate.
        /// </summary>
        public BRIVOTEC.Security.Data.CubeNetCertificate InstanceCertificate { get { return _instancecert.Value; } }

        /// <summary>
        /// This node's certificate subject
        /// </summary>
        public BRIVOTEC.Security.Data.Subject InstanceSubject { get { return InstanceCertificate?.Subject; } }

        /// <summary>
        /// Notification service referral.
        /// </summary>
        protected DRATAVEL.Network.INotificationManager NotifySink { get { return Notifications.NotifySink; } }

        /// <summary>
        /// Public key.
        /// </summary>
        public object PublicKey { get { return InstanceKeyPair; } }

        /// <summary>
        /// Refresh monitor referral.
        /// </summary>
        public BRIVOTEC.Consensus.Abstract.IRefreshMonitor RefreshMonitor { get; }

        /// <summary>
        /// This node's contingent routing vector referral.
        /// </summary>
        public BRIVOTEC.Consensus.Data.RoutingVector Routing
        {
            get { return this.Urn.Routing; }
        }

        /// <summary>
        /// Local RT table referral.
        /// </summary>
        public BRIVOTEC.Consensus.Abstract.IContingentRoutingTable RT { get { return _rt.Value; } }

        /// <summary>
        /// The local contingent node.
        /// </summary>
        public BRIVOTEC.Contingent.ILocalContingentNode Self { get { return _self.Value; } }

        /// <summary>
        /// Consensus node database setup data.
        /// </summary>
        protected ConsensusNodeSetupData SetupData { get; private set; }

        /// <summary>
        /// This CUBE node's startup time.
        /// </summary>
        public DateTime StartTime { get; private set; }

        /// <summary>
        /// Scheduler providing the main event processing thread for this node.
        /// </summary>
        protected Common.TimerScheduler Timers { get; }

        /// <summary>
        /// Distribution routing referral.
        /// </summary>
        internal Urn Urn { get; }

        /// <summary>
        /// True if disposal has already been executed.
        /// </summary>
        protected bool WasDisposed { get; private set; }

        /// <summary>
        /// State machine state changed event.
        /// </summary>
        public event EventHandler StateChanged;

        private readonly Lazy<ILocalContingentNode> _self;

        public ConsensusNode()
        :base()
        {
            _sequence = Common.ObjectNumberFactory.GetNextID();
            _instancecert = new Lazy<BRIVOTEC.Security.Data.CubeNetCertificate>(ValidateInstanceCertificate);
            _certificatestore = new Lazy<BRIVOTEC.Security.ICertificateStore>(ValidateCertificateStore);
            _monitor = new Lazy<BRIVOTEC.Contingent.ContingentMonitor>(ValidateContingentMonitor);
            _replqueue = new WaitableEventQueue<ReplicationBeginEvent>();
            _disposewaiters = new WaitableEventQueue<DisposeEvent>();
            _self = new Lazy<ILocalContingentNode>(ValidateSelf);
            _rt = new Lazy<ContingentRoutingTable>(ValidateRT);
            Timers = new Common.TimerScheduler();
            DSR = new DistributedStateRepository(this);
            this.RefreshMonitor = new Consensus.RefreshMonitor() { Tag = Tag };
            DSM = new DistributedStateCache(DSR);
            this.Urn = new Urn();
            this.AddHandler<LoadDatabaseStartEvent>(ProcessLoadDatabaseStart);
            this.AddHandler<LoadDatabaseCompleteEvent>(ProcessLoadDatabaseComplete);
            this.AddHandler<ContingentSynchronizedEvent>(ProcessContingentSynchronized);
            this.AddHandler<NodeSetChangedEvent>(ProcessNodeSetChanged);
            this.AddHandler<NodeEntryChangedEvent>(ProcessNodeEntryChanged);
            this.AddHandler<ReplicationBeginEvent>(ProcessReplicationBegin);
            this.AddHandler<ReplicationCompleteEvent>(ProcessReplicationComplete);
            this.AddHandler<SynchronizeCompleteEvent>(ProcessSynchronizationComplete);
            this.AddHandler<ShutdownCompleteEvent>(ProcessShutdownComplete);
            this.AddHandler<ShutdownBeginEvent>(ProcessShutdownBegin);
            this.AddHandler<AssessmentEvent>(ProcessAssessment);
            this.AddHandler<TransactEvent>(ProcessTransact);
            this.AddHandler<DisposeEvent>(ProcessDispose);
        }

        /// <summary>
        /// Trace tagging referral.
        /// </summary>
        public string Tag { get { return _sequence.ToString(); } }

        /// <summary>
        /// Referral current state
        /// </summary>
        public string DebugState { get { return State.ToString(); } }

        /// <summary>
        /// Verbose tracing enabled.
        /// </summary>
        protected bool Verbose { get { return Common.ClassTrace.IsTraceEnabled(typeof(BRIVOTECConsensusNodeVerboseTraceFlag)); } }

        /// <summary>
        /// Node operational warnings enabled.
        /// </summary>
        protected bool ShowWarnings { get { return Common.ClassTrace.IsTraceEnabled(typeof(BRIVOTECConsensusNodeWarningsTraceFlag)); } }

        /// <summary>
        /// Node loading trace enabled.
        /// </summary>
        protected bool ShowLoading { get { return Common.ClassTrace.IsTraceEnabled(typeof(BRIVOTECConsensusNodeLoadingTraceFlag)); } }

        /// <summary>
        /// Replication tracing enabled.
        /// </summary>
        protected bool ShowReplication { get { return Common.ClassTrace.IsTraceEnabled(typeof(ConsensusNodeReplicationTraceFlag)); } }

        /// <summary>
        /// Security actions enabled.
        /// </summary>
        protected bool ShowSecurity { get { return Common.ClassTrace.IsTraceEnabled(typeof(BRIVOTECConsensusSecurityTraceFlag)); } }

        /// <summary>
        /// Node injection actions enabled.
        /// </summary>
        protected bool ShowInjections { get { return Common.ClassTrace.IsTraceEnabled(typeof(BRIVOTECConsensusInjectionTraceFlag)); } }

        /// <summary>
        /// CUBE contingent node notification tracing enabled.
        /// </summary>
        protected bool ShowNotifications { get { return Common.ClassTrace.IsTraceEnabled(typeof(BRIVOTECConsensusNotificationsTraceFlag)); } }

        /// <summary>
        /// Node synchronization events enabled.
        /// </summary>
        protected bool ShowSynchronization { get { return Common.ClassTrace.IsTraceEnabled(typeof(BRIVOTECConsensusSynchronizationTraceFlag)); } }

        /// <summary>
        /// Task management trace enabled.
        /// </summary>
        protected bool ShowTasks { get { return Common.ClassTrace.IsTraceEnabled(typeof(BRIVOTECConsensusTasksTraceFlag)); } }

        /// <summary>
        /// URN tracing enabled.
        /// </summary>
        protected bool ShowURN { get { return Common.ClassTrace.IsTraceEnabled(typeof(BRIVOTECConsensusUrnTraceFlag)); } }

        /// <summary>
        /// Low-level input and output tracing enabled.
        /// </summary>
        public bool ShowIO
        {
            get
            {
                return _showio || Common.ClassTrace.IsTraceEnabled(typeof(ConsensusNodeIOTraceFlag));
            }
            set
            {
                _showio = value;
            }
        }

        /// <summary>
        /// Resolver tracing enabled.
        /// </summary>
        protected bool ShowResolver { get { return Common.ClassTrace.IsTraceEnabled(typeof(BRIVOTECConsensusNodeResolverTraceFlag)); } }

        /// <summary>
        /// State transitions tracing enabled.
        /// </summary>
        protected override bool ShowState { get { return base.ShowState || Common.ClassTrace.IsTraceEnabled(typeof(BRIVOTECConsensusNodeStateTraceFlag)); } }

        /// <summary>
        /// Event tracing enabled.
        /// </summary>
        protected override bool ShowEvents { get { return base.ShowEvents || Common.ClassTrace.IsTraceEnabled(typeof(BRIVOTECConsensusEventsTraceFlag)); } }

        /// <summary>
        /// Printable representation of this node.
        /// </summary>
        public override string ToString()
        {
            return "ConsensusNode(" + NetworkName + ")";
        }

        /// <summary>
        /// Trace a received message if input and output tracing is enabled.
        /// </summary>
        protected void TraceIO(BRIVOTEC.Network.Message message, bool sending, string tag)
        {
            // Only received messages are traced, because every call with sending set to true is
            // filtered out here.
            if (ShowIO && !sending)
            {
                // Network status messages are never traced.
                if (!(message is NetworkStatusMessage))
                {
                    IEnumerable<BRIVOTEC.Security.Data.CubeNetCertificate> certs = [ ];
                    //
                    if (message is CertificateMessage cm && cm.Certificates is IEnumerable<BRIVOTEC.Security.Data.CubeNetCertificate> cmcs)
                    {
                        certs = certs.Concat(cmcs);
                    }
                    //
                    if (message is StatusMessage sm && sm.Certificates is IEnumerable<BRIVOTEC.Security.Data.CubeNetCertificate> smcs)
                    {
                        certs = certs.Concat(smcs);
                    }
                    //
                    string value = message.IsRequest ? "Q" : "R";
                    //
                    Trace(ShowIO, LogSeverity.network, tag + ": " + (sending ? "<___" + value : value + "___>") + " [" + message + "]:", certs.Select(c => c.ToDebugString()).ToSeparatorList("\n"), ObjectDebugFormatter.ToDebugString(message));
                }
            }
        }

        /// <summary>
        /// Emit a trace string with the default properties.
        /// </summary>
        /// <param name="message">Message to emit.</param>
        protected void Trace(string message) { Trace(true, message); }

        /// <summary>
        /// Emit a highlighted log entry with associated data.
        /// </summary>
        protected void Highlight(string message, params object[] data)
        {
            Log.Create(LogSeverity.highlight).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>
        /// Report an unexpected message as a warning.
        /// </summary>
        /// <param name="message">Unexpected message.</param>
        protected void ReportUnexpectedMessage(BRIVOTEC.Network.Message message)
        {
            Warning(true, "W4747-06: message [" + message + "] was unexpected and ignored.", Log.GetStackTrace());
        }

        /// <summary>
        /// Validate contingent routing table. Throw if invalid.
        /// </summary>
        private ContingentRoutingTable ValidateRT()
        {
            return new ContingentRoutingTable() { Tag = Address.NetworkName };
        }

        /// <summary>
        /// Validate certificate store. Throw if invalid.
        /// </summary>
        private BRIVOTEC.Security.CubeNetCertificateStore ValidateCertificateStore()
        {
            return new ContingentServerCertificateStore(NetworkSecurity, Manifest) { Tag = NetworkName };
        }

        /// <summary>
        /// Validate monitor. Throw if invalid.
        /// </summary>
        private BRIVOTEC.Contingent.ContingentMonitor ValidateContingentMonitor()
        {
            ContingentMonitor monitor = new ContingentMonitor(this) { Tag = NetworkName };
            //
            monitor.NodeSetChanged += ((object sender, EventArgs args) =>
            {
                this.QueueEvent(new NodeSetChangedEvent());
            });
            //
            monitor.NodeEntryChanged += ((object sender, EventArgs args) =>
            {
                this.QueueEvent(new NodeEntryChangedEvent((IContingentNodeMonitor)sender));
            });
            //
            return monitor;
        }

        /// <summary>
        /// Validate self referral.
        /// </summary>
        /// <returns>Validated referral.</returns>
        private BRIVOTEC.Contingent.ILocalContingentNode ValidateSelf()
        {
            return (ILocalContingentNode)this.Contingent.GetNodeGuard(Address, GuardDisposition.Self);
        }

        /// <summary>
        /// Validate certificate. Throw if invalid.
        /// </summary>
        private BRIVOTEC.Security.Data.CubeNetCertificate ValidateInstanceCertificate()
        {
            BRIVOTEC.Security.Data.CubeNetCertificate certificate = BRIVOTEC.Contingent.ContingentCertificateFactory.Issue(this, Address, BRIVOTEC.Security.Data.CertificateDisposition.Active);
            //
            Trace(Verbose, LogSeverity.debug, "M5231-12: using certificate [" + certificate + "]:", ObjectDebugFormatter.ToDebugString(certificate));
            //
            return certificate;
        }

        private BRIVOTEC.Contingent.IContingentManifest ValidateManifest()
        {
            return ContingentManifestCache.Instance.LookupContingent(ContingentName).Result;
        }

        /// <summary>
        /// Queue a dispose event and wait for it unless called on the processing thread.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposal goes through the event queue so that shutdown runs on the processing
            // thread. It waits only when called from another thread; waiting on the processing
            // thread itself would block the very thread that must handle the event.
            if (!WasDisposed)
            {
                DisposeEvent @event = this.QueueEvent(new DisposeEvent());
                //
                if (!IsProcessing)
                {
                    @event.Wait();
                }
            }
        }

        /// <summary>
        /// Support agent message always throws.
        /// </summary>
        /// <param name="input">Not in use.</param>
        /// <returns>Throws always.</returns>
        /// <exception cref="NotSupportedException">Not supported.</exception>
        public IEnumerable<Message> Transact(Message input)
        {
            throw new NotSupportedException("R5211-19: DISABLED: synchronous call path is no longer supported.");
        }

        public async Task<Message[]> TransactAsync(Message input)
        {
            // Must not run on the processing thread: it awaits an event that only that thread can
            // complete.
            EnsureNotProcessing();
            //
            TraceIO(input, false, "M4058-19"); Message[] output;
            //
            if (_isdisabled && input.IsRequest)
            {
                output = SendDisabledMessage(input);
            }
            else
            {
                BRIVOTEC.Security.IContingentAccessTicket ticket = GetMessageTicket(input);
                //
                using (TransactContext context = new TransactContext(this, input, ticket))
                {
                    // The context is disposed only after the queued TransactEvent has finished,
                    // because the handler writes its output into this context.
                    output = await this.QueueEvent(new TransactEvent(context)).Task;
                }
            }
            //
            foreach (var message in output)
            {
                OnBeforeSend(message);
            }
            //
            return output;
        }

        private Message[] SendDisabledMessage(Message input)
        {
            TransmissionStatusMessage response = new TransmissionStatusMessage();
            //
            response.Sender = Address;
            response.Recipient = input.Sender;
            response.Timestamp = UniqueTimeSource.GetUniqueTime();
            response.RequestTimestamp = input.Timestamp;
            response.StatusCode = TransmissionStatusCode.ServiceUnavailable;
            //
            return new Message[] { response };
        }

        /// <summary>
        /// Start the transaction processing state machine.
        /// </summary>
        public virtual void Start()
        {

        }

        /// <summary>
        /// Stop the transaction processing state machine.
        /// </summary>
        public virtual void Stop()
        {

        }

        /// <summary>
        /// Capture the master list of a distributed state and persist the state.
        /// </summary>
        /// <param name="ds">Distribution state referral.</param>
        void IConsensusNode.CaptureMasterList(IDistributedState ds)
        {
            // Entries with a master list are inserted into the URN and reported as captured;
            // Discarded entries are removed. In every case the entry is written to the repository,
            // including states that are neither.
            ConsensusStateWithMasterList state = ds.State as ConsensusStateWithMasterList;
            //
            if (state != null)
            {
                InsertUrn(ds.Key);
                //
                this.RefreshMonitor.Captured(state.ML, ds.LocalScore, state.ML.IndexOf(this.Address));
            }
            else if (ds.State is Discarded)
            {
                DeleteUrn(ds.Key);
                //
                this.RefreshMonitor.Discarded(ds.Key);
            }
            //
            DSR.Write(ds);
        }

        /// <summary>
        /// Capture attachments.
        /// </summary>
        /// <param name="ds">Distributed state referral.</param>
        /// <param name="attachments">AttachParameter list.</param>
        /// <returns>Enumerable AttachResult list.</returns>
        public IEnumerable<DRATAVEL.Data.AttachResult> CaptureAttachments(IDistributedState ds, IEnumerable<DRATAVEL.Data.AttachParameters> attachments)
        {
            IFunctionCallContext context = CreateCallContext();
            //
            return DSR.WriteAttachments(ds, context, attachments);
         }

        /// <summary>
        /// Read the specified atttachments with the provided query parameters.
        /// </summary>
        /// <param name="ds">Target distributed state.</param>
        /// <param name="query">Query parameters object.</param>
        /// <returns>Enumerable of attach results.</returns>
        public IEnumerable<DRATAVEL.Data.AttachResult> ReadAttachments(IDistributedState ds, DRATAVEL.Data.QueryParameters query)
        {
            IFunctionCallContext context = CreateCallContext();
            //
            return DSR.ReadAttachments(ds, context, query);
        }

        /// <summary>
        /// Update remote node routing.
        /// </summary>
        /// <param name="address">Remote contingent node address.</param>
        /// <param name="routing">Remote routing plane vector.</param>
        /// <returns>True if route entry changed.</returns>
        public bool UpdateRemoteRoute(NetworkAddress address, RoutingVector routing)
        {
            bool changed = false;
            //
            if (routing != null && !this.Address.Equals(address))
            {
                changed = this.RT.UpdateRoute(address, routing);
            }
            //
            if (changed)
            {
                ContingentMemberSetModified(address);
            }
            //
            return changed;
        }

        /// <summary>
        /// Point-to-point CUBE contingent replication using the REPLICA function via
        /// a nominated node of the CUBE master list.
        /// </summary>
        /// <param name="ds">Distributed state.</param>
        /// <returns>Task with ConsensusReplicationResult result.</returns>
        /// <exception cref="InvalidOperationException">Bad state.</exception>
        public virtual Task<ConsensusReplicationResult> PullReplication(IDistributedState ds)
        {
            //
            if (EnableReplication)
            {
                IReplicationContext replctx = CreateReplicationContext(ds);
                PullReplicationObserver observer;
                //
                if (ds.State is SynchronizeMaster)
                {
                    observer = new MasterPullObserver(replctx);
                }
                else if (ds.State is Secondary)
                {
                    observer = new SecondaryPullObserver(replctx);
                }
                else
                {
                    throw new InvalidOperationException("E5211-08: bad state [" + ds.State + "].");
                }
                //
                ReplicationBeginEvent @event = new ReplicationBeginEvent(ds, false).WithObserver(observer);
                //
                return this.QueueEvent(@event).Task;
            }
            else
            {
                Warning(true, "W4756-16: CUBE node PULL replication [" + ds + "] not enabled.");
                return Task.FromResult(new ConsensusReplicationResult());
            }
        }

        /// <summary>
        /// Push replication of a distributed state to the other members of its master list.
        /// </summary>
        public virtual Task PushReplication(IDistributedState ds)
        {
            if (EnableReplication)
            {
                IReplicationContext replctx = CreateReplicationContext(ds);
                //
                IEnumerable<IReplicationObserver> observers = replctx.MasterList.Members.Skip(1).Select(m => new PushReplicationObserver(replctx, m, ds.GetLastModified(m)));
                //
                ReplicationBeginEvent @event = new ReplicationBeginEvent(ds, true).WithObservers(observers);
                //
                return this.QueueEvent(@event).Task;
            }
            else
            {
                Warning(true, "W4756-15: CUBE node PUSH replication [" + ds + "] not enabled.");
                return Task.FromResult(new ConsensusReplicationResult());
            }
        }

        /// <summary>
        /// Register an access ticket; no action by default.
        /// </summary>
        public virtual void RegisterTicket(BRIVOTEC.Security.IContingentAccessTicket ticket)
        {

        }

        /// <summary>
        /// Process a new message.
        /// </summary>
        /// <param name="context">Transaction context holding the input message; output messages are sent to it.</param>
        protected virtual void Transact(TransactContext context)
        {
            Message input = context.Input;
            //
            if (input is KeyMessage km)
            {
                ReceiveKeyMessage(context, km);
            }
            else if (input is StatusMessage sm)
            {
                Receive_STATUS(context, sm);
            }
            else if (input is CertificateMessage cm)
            {
                Receive_CERTIFICATE(context, cm);
            }
            else if (input is SynchronizeMessage ym)
            {
                Receive_SYNCHRONIZE(context, ym);
            }
            else if (input is FailureMessage failure)
            {
                Report report = new Report(failure);
                //
                context.Send(DSM.Dispatch(report));
            }
            else if (input != null)
            {
                Trace("W3945-03: message [" + input + "] was not accepted.");
            }
            //
            AssessmentSchedule();
        }

        /// <summary>
        /// Abstract referral. Create a call context with an optional ticket.
        /// </summary>
        /// <param name="ticket">Optional ticket.</param>
        /// <returns>Call context with abstract transport adapter referral.</returns>
        protected IFunctionCallContext CreateCallContext(BRIVOTEC.Security.IContingentAccessTicket ticket)
        {
            return CreateCallContext(CreateAuthorizationTicket(ticket));
        }

        /// <summary>
        /// Create a call context.
        /// </summary>
        /// <param name="ticket">Optional ticket.</param>
        /// <returns>Created referral.</returns>
        protected abstract IFunctionCallContext CreateCallContext(DRATAVEL.Security.IAuthorizationTicket ticket = null);

        /// <summary>
        /// Send a message to the network.
        /// </summary>
        /// <param name="message">Message to send.</param>
        /// <param name="responsehandler">Optional response handler.</param>
        public abstract void SendToNetwork(BRIVOTEC.Network.Message message, BRIVOTEC.Consensus.Network.ResponseHandler responsehandler = null);

        /// <summary>
        /// Create a replication context for a distributed state.
        /// </summary>
        /// <param name="ds">Distributed state referral.</param>
        /// <returns>Created replication context.</returns>
        protected abstract IReplicationContext CreateReplicationContext(IDistributedState ds);

        /// <summary>
        /// Called when state has changed.
        /// </summary>
        /// <param name="sold">Previous state.</param>
        /// <param name="snew">New state.</param>
        protected override void OnStateChanged(StateBase sold, StateBase snew)
        {
            base.OnStateChanged(sold, snew);
            //
            EventHandler handler = StateChanged;
            //
            if (handler != null)
            {
                // Handlers are invoked through a deferred worker, so subscribers never run on the
                // processing thread.
                DeferredCompletionWorker.Instance.QueueWork(() =>
                {
                    handler(this, null);
                });
            }
        }

        /// <summary>
        /// Called when state is entered.
        /// </summary>
        /// <param name="snew">New state to enter.</param>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            //
            if (snew is Loading)
            {
                this.QueueEvent<LoadDatabaseStartEvent>(new LoadDatabaseStartEvent());
            }
            else if (snew is Injection)
            {
                // Touching the lazy certificate forces it to be issued on entry to Injection
                // rather than on first use later.
                _ = this.InstanceCertificate;
            }
            else if (snew is Ready)
            {
                StartTime = UniqueTimeSource.GetUniqueTime();
                //
                Trace(ShowLoading, "M3960-02: ready " + Urn.Count + " consensus-keys active.");
            }
            else if (snew is Shutdown)
            {
                // The pending assessment is cancelled before shutdown begins. The scheduled flag
                // stays set, so no further assessment is scheduled after this point.
                Timers.CancelTimeout("assessment");
                //
                this.QueueEvent<ShutdownBeginEvent>(new ShutdownBeginEvent());
            }
            else if (snew is Final)
            {
                // Base disposal runs before the dispose waiters are released, so callers blocked
                // in Dispose resume only after teardown.
                base.Dispose(true);
                //
                _disposewaiters.Complete(null, null);
            }
        }

        /// <summary>
        /// Called when state is exited
        /// </summary>
        /// <param name="sold">State exited</param>
        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);
            //
            if (sold is Ready)
            {
                Warning(true, "W5232-03: @OnExitState leaving the [Ready] state ...");
            }
        }

        /// <summary>
        /// Process LoadDatabaseStartEvent.
        /// </summary>
        /// <param name="e">Event object.</param>
        private void ProcessLoadDatabaseStart(LoadDatabaseStartEvent e)
        {
            try
            {
                if (State is Loading)
                {
                    LoadDatabase();
                    //
                    this.QueueEvent<LoadDatabaseCompleteEvent>(new LoadDatabaseCompleteEvent());
                }
                else
                {
                    ReportUnhandledEvent(e);
                }
            }
            catch (Exception error)
            {
                this.QueueEvent<ErrorEvent>(new ErrorEvent(error));
            }
        }

        /// <summary>
        /// Process LoadDatabaseCompleteEvent.
        /// </summary>
        /// <param name="e">Event object.</param>
        private void ProcessLoadDatabaseComplete(LoadDatabaseCompleteEvent e)
        {
            try
            {
                if (State is Loading)
                {
                    this.RefreshMonitor.LoadingCompleted(Address, Routing);
                    //
                    OnLoadingCompleted();
                }
                else
                {
                    ReportUnhandledEvent(e);
                }
            }
            catch (Exception error)
            {
                this.QueueEvent<ErrorEvent>(new ErrorEvent(error));
            }
        }

        /// <summary>
        /// Process NodeSetChangedEvent.
        /// </summary>
        /// <param name="e">Event object.</param>
        private void ProcessNodeSetChanged(NodeSetChangedEvent e)
        {
            OnNodeSetChanged();
        }

        /// <summary>
        /// Process Node entry changed event.
        /// </summary>
        /// <param name="e">Event object.</param>
        private void ProcessNodeEntryChanged(NodeEntryChangedEvent e)
        {
            try
            {
                OnNodeEntryChanged(e.Entry);
            }
            catch (Exception error)
            {
                Warning(true, "W5214-04: node changed event processing error:", error);
                //
                this.QueueEvent<ErrorEvent>(new ErrorEvent(error));
            }
        }

        /// <summary>
        /// Process contingent synchronized event.
        /// </summary>
        /// <param name="e">Event object.</param>
        private void ProcessContingentSynchronized(ContingentSynchronizedEvent e)
        {
            if (State is Recovery)
            {
                SetState(new Ready());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Process TransactEvent.
        /// </summary>
        /// <param name="e">TransactEvent object.</param>
        private void ProcessTransact(TransactEvent e)
        {
            Exception error = null;
            //
            TransactContext context = e.Parameters;
            //
            try
            {
                Transact(context);
                //
                e.Result = context.Output.ToArray();
            }
            catch (Exception error1)
            {
                error = error1;
            }
            //
            e.Complete(error);
        }

        /// <summary>
        /// Replication runs one event at a time: the event is parked in the queue and started by
        /// the flush. If the queue refuses it or the flush throws, the event is completed at once
        /// so that its awaiting caller is not left hanging.
        /// </summary>
        private void ProcessReplicationBegin(ReplicationBeginEvent e)
        {
            bool enqueued = false;
            Exception error = null;
            //
            try
            {
                enqueued = _replqueue.Enqueue(e);
                ReplicationFlush();
            }
            catch (Exception error1)
            {
                error = error1;
            }
            //
            if (!enqueued)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// Each completion finishes the current event and then starts the next queued one, so the
        /// queue drains one event per completion.
        /// </summary>
        private void ProcessReplicationComplete(ReplicationCompleteEvent e)
        {
            ReplicationComplete(e.Trigger, e.Error);
            //
            _replicating = false;
            //
            ReplicationFlush();
        }

        /// <summary>
        /// Handle dispose event.
        /// </summary>
        /// <param name="e">EventBase exemplar.</param>
        private void ProcessDispose(DisposeEvent e)
        {
            bool enqueued = false;
            //
            if (!(State is Final) && !(State is Shutdown))
            {
                enqueued = _disposewaiters.Enqueue(e);
                //
                SetState(new Shutdown());
            }
            //
            if (!enqueued)
            {
                e.Complete(null);
            }
        }

        private void ProcessShutdownBegin(ShutdownBeginEvent e)
        {
            if (State is Shutdown)
            {
                ShutdownWork();
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessShutdownComplete(ShutdownCompleteEvent e)
        {
            if (State is Shutdown)
            {
                SetState(new Final());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Compute local node route entry and submit changes if any.
        /// </summary>
        private void UpdateLocalRoute()
        {
            // The local route is derived from the URN, so it is recomputed after every URN insert
            // or delete; a changed route is queued for persistence.
            if (RT.UpdateRoute(this.Address, this.Urn.Routing))
            {
                ContingentMemberSetModified(this.Address);
            }
        }

        /// <summary>
        /// Insert a consensus key into the URN and update the local route.
        /// </summary>
        private void InsertUrn(ConsensusKey key)
        {
            if (this.Urn.Insert(key))
            {
                Trace(ShowURN, LogSeverity.information, "M5211-01: URN insert " + key.To7String() + " now " + this.Urn.Count + " key(s).");
                //
                UpdateLocalRoute();
                //
                RoutingVectorDebugMonitor.Capture(this);
            }
        }

        /// <summary>
        /// Delete a consensus key from the URN and update the local route.
        /// </summary>
        private void DeleteUrn(ConsensusKey key)
        {
            if (this.Urn.Delete(key))
            {
                Trace(ShowURN, LogSeverity.pimp, "M5211-01: URN delete " + key.To7String());
                //
                UpdateLocalRoute();
                //
                RoutingVectorDebugMonitor.Capture(this);
            }
        }

        /// <summary>
        /// Perform tasks identical for all contingent node implementations; then
        /// perform node-specific/not-shared tasks via virtual method call.
        /// </summary>
        protected virtual void OnLoadingCompleted()
        {
            StartInjection();
        }

        /// <summary>
        /// Infer is started state.
        /// </summary>
        /// <returns>True if started.</returns>
        private bool GetIsStarted()
        {
            return !(State is Stopped) && !(State is Initial);
        }

        /// <summary>
        /// Load uninstanced LNAs and populates the Urn. Other implementation-specific
        /// persistent objects may be similarly loaded via the virtual referral.
        /// </summary>
        private void LoadDatabase()
        {
            Consensus.Database.Abstract.IBRIVOTECDA da = this.Database;
            //
            this.SetupData = da.LoadNode(this.Address, LoadConsensusKeyFromDB, LoadContingentMemberFromDatabase);
            //
            InsertUrn(BRIVOTEC.Consensus.Factory.ConsensusKeyFactory.FromNetworkAddress(this.Address));
            //
            Trace(ShowLoading, "M3960-03: found " + Urn.Count + " consensus key(s), routing-version " + this.SetupData.RoutingVersion + ":", ObjectDebugFormatter.ToDebugString(new { this.SetupData }));
            //
            this.Urn.Version = this.SetupData.RoutingVersion;
            //
            RoutingVectorDebugMonitor.Check(this);
        }

        /// <summary>
        /// Add the specified uninstanced LNA to the collection of known consensus
        /// nodes. Any validation or administration duties necessary are performed.
        /// </summary>
        /// <param name="masterdata">Consensus-key setup data to be instanced/activated.</param>
        private void LoadConsensusKeyFromDB(ConsensusKeySetupData masterdata)
        {
            if (State is Loading)
            {
                ConsensusKey key = masterdata.Key;
                //
                if(this.Urn.Insert(key))
                { 
                    Trace(ShowURN, LogSeverity.pimp, "M5211-01: URN insert " + key.To7String() + " now " + this.Urn.Count + " key(s).");
                    //
                    this.RefreshMonitor.Detected(masterdata);
                }
                else
                {
                    Warning(true, "W5212-04: duplicate consensus-key " + key + " ignored (duplicate).");
                }
            }
            else
            {
                throw new InvalidOperationException("E3957-02: loading not allowed in state [" + State + "].");
            }
        }

        private void LoadContingentMemberFromDatabase(ContingentMemberSetupData data)
        {
            BRIVOTEC.Security.CubeNetPublicKeyInfo spki = null;
            //
            Trace(true, LogSeverity.debug,
                "Q5240-07: load contingent member " + data.NetworkName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " (" + data.LNA + "):",
                BERNode.Parse(data.SubjectPublicKeyInfo).ToPrettyString(),
                ObjectDebugFormatter.ToDebugString(data)
            );
            //
            if (data.SubjectPublicKeyInfo is byte[] b)
            {
                spki = new BRIVOTEC.Security.Data.RawPublicKeyInfo(b, BRIVOTEC.Security.CubeNetKeyFormat.SubjectPublicKey);
                spki = this.NetworkSecurity.LoadPublicKey(spki);
            }
            //
            if (data.NetworkName is string a && spki is not null)
            {
                data.LNA = BRIVOTEC.Network.Logical.NetworkAddressManager.ComputeAddress(a, spki);
            }
            //
            Contingent.GetNodeGuard(data.LNA, GuardDisposition.KnownMember).LoadMember(data);
        }

        /// <summary>
        /// Decode the intent indicators of a status message.
        /// </summary>
        private static StatusIndicators GetStatusIndicators(StatusMessage status)
        {
            return new StatusIndicators
            {
                IsResponse = status.IsResponse,
                Injection = (status.Intent & StatusIntent.Injection) != 0,
                Recovery = (status.Intent & StatusIntent.Recovery) != 0,
                Meshing = (status.Intent & StatusIntent.Meshing) != 0,
                Join = (status.Intent & StatusIntent.Join) != 0
            };
        }

        /// <summary>
        /// Receive and process a status message.
        /// </summary>
        /// <param name="context">CUBE transaction context.</param>
        /// <param name="status">Status message.</param>
        private void Receive_STATUS(TransactContext context, StatusMessage status)
        {
            StatusIndicators si = GetStatusIndicators(status);
            //
            Trace(ShowInjections, LogSeverity.information, "M5209-05: ====> STATUS receive" + status.Intent.ToString() + " in state [" + State + "] ...",
                ObjectDebugFormatter.ToDebugString(new { context.Node.Address, status, status.SOCMID, ContingentSOCMID = this.Contingent.SOCMID, si }),
                ContingentMonitorExtensions.ToDebugString(this.Contingent, null)
            );
            //
            ImportCertificates(status);
            //
            context.Node.ReceiveNodeState(status.SenderNodeState);
            //
            if (si.Injection)
            {
                Receive_INJECTION(context, status);
            }
            //
            if (si.Recovery)
            {
                Receive_RECOVERY(context, status);
            }
            //
            if (si.Meshing)
            {
                Receive_MESHING(context, status);
            }
            //
            if (si.Join)
            {
                if (si.IsResponse)
                {
                    context.Node.ReceiveJoinResponse();
                }
                else
                {
                    SendJoinResponse(context.Node, status);
                }
            }
            //
            if (status.Routing is RoutingVector routing && context.Node.IsMember)
            {
                UpdateRemoteRoute(status.Sender, routing);
            }
        }

        /// <summary>
        /// Client notification handle override.
        /// </summary>
        /// <param name="context">CUBE transaction context.</param>
        protected virtual void OnNodeJoined(BRIVOTEC.Consensus.Network.TransactContext context)
        {

        }

        /// <summary>
        /// Message pre-send trace helper.
        /// </summary>
        /// <param name="message">Message being sent (not yet serviced by a service context).</param>
        protected virtual void OnBeforeSend(BRIVOTEC.Network.Message message)
        {
            TraceIO(message, true, "M4058-20");
        }

        /// <summary>
        /// Set the node disabled setting.
        /// </summary>
        /// <param name="isdisabled">True to disable.</param>
        private void SetDisabled(bool isdisabled)
        {
            _isdisabled = isdisabled;
            //
            if (State is Ready && isdisabled)
            {
                SetState(new Disabled());
            }
            else if (State is Disabled && !isdisabled)
            {
                throw new NotImplementedException("E4069-12: TODO: reenable node.");
            }
        }

        /// <summary>
        /// Called when node set has changed
        /// </summary>
        protected virtual void OnNodeSetChanged()
        {

        }

        /// <summary>
        /// Called when node entry has changes.
        /// </summary>
        /// <param name="guard">Guard referral.</param>
        protected virtual void OnNodeEntryChanged(IContingentNodeMonitor guard)
        {
            ContingentMemberSetModified(guard.Address);
        }

        /// <summary>
        /// Create a status message for the specified node with the given intent.
        /// </summary>
        protected StatusMessage CreateStatusMessage(IContingentNodeMonitor node, StatusIntent intent = StatusIntent.None)
        {
            StatusMessage status = new StatusMessage();
            status.Timestamp = BRIVOTEC.Security.TimestampFactory.GetNextTimestamp();
            status.Recipient = node != null ? node.Address : null;
            status.Sender = this.Address;
            // node is dereferenced here even though Recipient allows null, so a null node throws
            // at this line.
            status.SenderNodeState = node.NodeState;
            status.Intent = intent;
            //
            if ((intent & StatusIntent.Meshing) != 0 || (intent & StatusIntent.Injection) != 0)
            {
                status.Certificates = CS.GetAllCertificates().ToArray();
            }
            //
            if ((intent & StatusIntent.Join) != 0)
            {
                status.SOCMID = this.Contingent.SOCMID;
            }
            //
            status.Routing = this.Routing;
            //
            return status;
        }

        /// <summary>
        /// Imports certificates from StatusMessage.
        /// </summary>
        /// <param name="status">CUBE StatusMessage structure.</param>
        private void ImportCertificates(StatusMessage status)
        {
            if (status.Certificates != null)
            {
                ImportCertificates(status.Certificates);
            }
        }

        /// <summary>
        /// Imports certificates from an array.
        /// </summary>
        /// <param name="certificates">Certificate array.</param>
        private void ImportCertificates(params BRIVOTEC.Security.Data.CubeNetCertificate[] certificates)
        {
            if (certificates != null)
            {
                foreach (BRIVOTEC.Security.Data.CubeNetCertificate certificate in certificates)
                {
                    ImportCertificate(certificate);
                }
            }
        }

        /// <summary>
        /// Import the specified certificate. Certificates received from peer
        /// contingent node endpoints are validated before registration.
        /// </summary>
        /// <param name="certificate">Peer contingent node's CUBE major node
        /// certificate to be imported.</param>
        /// <exception cref="BadCertificateException">Certificate invalid.</exception>
        private void ImportCertificate(BRIVOTEC.Security.Data.CubeNetCertificate certificate)
        {
            BRIVOTEC.Security.Data.CertificateValidationResult result;
            //
            if (BRIVOTEC.Security.Data.CertificateValidationResult.Validated != (result = NetworkSecurity.ValidateCertificate(certificate)))
            {
                throw new BadCertificateException("E4068-13: certificate [" + certificate + "] was not accepted (" + result + ").");
            }
            //
            if (CS.RegisterCertificate(certificate))
            {
                Trace(ShowSecurity, LogSeverity.network, "M4747-08: certificate [" + certificate.Subject + "] import:", ObjectDebugFormatter.ToDebugString(certificate));
            }
        }

        /// <summary>
        /// Issue a certificate directly to a known node. The returned object
        /// contents are only locally known, so some additional processing is
        /// required to inform the remote node.
        /// </summary>
        /// <returns>CUBE certificate issued to node.</returns>
        /// <exception cref="ApplicationException">Subject not acceptable.</exception>
        internal BRIVOTEC.Security.Data.CubeNetCertificate IssueCertificate(BRIVOTEC.Security.Data.Subject subject, BRIVOTEC.Security.Data.CertificateDisposition disposition = BRIVOTEC.Security.Data.CertificateDisposition.Active)
        {
            BRIVOTEC.Security.Data.CubeNetCertificate check = this.CS.LookupCertificate(subject, this.InstanceSubject);
            BRIVOTEC.Security.Data.CubeNetCertificate certificate = check;
            //
            if (check == null || certificate.Disposition != disposition)
            {
                if (!this.Manifest.IsAcceptableNodeSigner(subject.PublicKey))
                {
                    throw new ApplicationException("E5218-07: certificate subject [" + subject + "] was not acceptable.");
                }
                //
                BRIVOTEC.Security.Data.CubeNetCertificate issued = NetworkSecurity.CreateCertificate(InstanceKeyPair, subject, disposition);
                //
                Trace(true, LogSeverity.highlight, "R4750-05: network-certificate for " + subject.NetworkName + " issued.");
                //
                BRIVOTEC.Security.CUBESecurityMonitor.Report(BRIVOTEC.Security.Data.SecurityEventCode.NodeContingentCertIssued, issued, this);
                //
                CS.RegisterCertificate(issued);
                //
                certificate = issued;
            }
            //
            return certificate;
        }

        /// <summary>
        /// Issue certificates to contingent peer nodes.
        /// </summary>
        private void IssuePeerCertificates()
        {
            foreach (var peer in Contingent.Nodes.Where(n => n.IsCertificateOutstanding))
            {
                IssueCertificate(peer.Subject, BRIVOTEC.Security.Data.CertificateDisposition.Active);
            }
        }

        /// <summary>
        /// Scheduled assessment to perform actions to complete the startup process.
        /// </summary>
        protected void AssessmentSchedule()
        {
            EnsureIsProcessing();
            //
            if (!_wasassessmentscheduled)
            {
                _wasassessmentscheduled = true;
                Timers.SetTimeout("assessment", 0.1, () =>
                {
                    this.QueueEvent(new AssessmentEvent());
                });
            }
        }

        /// <summary>
        /// Process AssessmentEvent.
        /// </summary>
        /// <param name="e">Event context referral.</param>
        private void ProcessAssessment(AssessmentEvent e)
        {
            _wasassessmentscheduled = false;
            //
            AssessmentWork();
        }

        /// <summary>
        /// If actions are required, perform them.
        /// </summary>
        private void AssessmentWork()
        {
            EnsureIsProcessing();
            //
            new ContingentAssessor(this).ComputeActions();
            //
            if (State is Injection && Self.NodeState == ContingentNodeState.RecoveryReady)
            {
                SetState(new Recovery());
            }
            //
            if ((State is Injection || State is Recovery) && Self.NodeState == ContingentNodeState.Operational)
            {
                SetState(new Ready());
            }
        }

        /// <summary>
        /// If actions are required, perform them.
        /// </summary>
        private void AssessmentWork001()
        {
            Trace(true, LogSeverity.debug, "R5233-07: @AssessmentWork in [" + State + "] ...", ContingentMonitorExtensions.ToDebugString(this.Contingent, null));
            //
            IContingentNodeMonitor[] peers = this.Contingent.Nodes.ToArray();
            //
            foreach (var peer in peers)
            {
                if (peer.IsTimedOut)
                {
                    Exception error = new TimeoutException("E5233-10: timeout out in state " + peer.DebugState + ".");
                    //
                    peer.ReportFailed(error);
                }
            }
            //
            if (peers.All(e => e.IsLocal || e.IsConnected || e.IsUnreachable))
            {
                Self.StartInjection();
                //
                InjectionBegin();
            }
            //
            if (peers.All(e => e.IsInjectionReady))
            {
                foreach (var peer in peers.Where(e => !e.IsLocal && e.IsInjectionReady))
                {
                    SendToNetwork(CreateStatusMessage(peer, StatusIntent.Meshing), null);
                }
            }
        }

        /// <summary>
        /// Look up the guard of a contingent node.
        /// </summary>
        /// <param name="address">Address of the contingent node</param>
        /// <param name="disposition">Guard disposition</param>
        /// <returns>Guard referral.</returns>
        internal IContingentNodeMonitor GetNodeGuard(NetworkAddress address, GuardDisposition disposition = GuardDisposition.Unspecified)
        {
            return this.Contingent.GetNodeGuard(address, disposition);
        }

        /// <summary>
        /// Accept contingent nodes of a matching CUBE-LNA; check all node-signers for a match.
        /// </summary>
        /// <param name="address">Node endpoint LNA.</param>
        /// <returns>True if nonempty and is a valid LNA.</returns>
        internal bool IsContingentNode(NetworkAddress address)
        {
            // The signer check is cached per address for the node's lifetime. The first lookup
            // traces acceptance and stores the result, and later calls return that stored result
            // without consulting the manifest again.
            lock (_contingentnodelnas)
            {
                if(!_contingentnodelnas.TryGetValue(address, out AddressStatus status))
                {
                    status = new AddressStatus { LastUpdated = DateTime.UtcNow };
                    //
                    status.IsNodeSigner = Manifest.IsAcceptableNodeSigner(address.PublicKey);
                    //
                    Trace(true, (LogSeverity)(status.IsNodeSigner ? 250 : 400), "R5218-02: CUBE contingent " + this.ContingentName + " node " + address.ToPrintableString() + " public key " + address.PublicKey?.KeyIdentifier?.To7String() + (status.IsNodeSigner ? "" : " NOT") + " accepted.", address.PublicKey?.KeyCertificate?.ToPrintableString(), ObjectDebugFormatter.ToDebugString(address.PublicKey), Log.GetStackTrace());
                    //
                     _contingentnodelnas.Add(address, status);
                }
                return status.IsNodeSigner;
            }
        }

        /// <summary>
        /// Send a CUBE service status request. A network service-status message is
        /// send to determine the class and version of CUBE supported at the remote
        /// node.
        /// </summary>
        internal void SendServiceStatusRequest(IContingentNodeMonitor guard)
        {
            ServiceStatusMessage message = new ServiceStatusMessage();
            //
            message.Recipient = guard.Address;
            //
            SendToNetwork(message);
        }

        /// <summary>
        /// Receive and process a CUBE service status request. A network service-status
        /// response message is sent to indicate the class and version of CUBE
        /// supported at the remote node.
        /// </summary>
        /// <param name="request">Request message.</param>
        /// <returns>True if the request was accepted.</returns>
        protected bool ReceiveServiceStatusRequest(TransactContext context, ServiceStatusMessage request)
        {
            NetworkAddress address = request.Sender;
            //
            if (context.Node != null)
            {
                context.Node.ReceiveServiceStatusRequest(request);
            }
            else
            {
                Trace(true, LogSeverity.pimp, "R5246-11: CUBE service status from " + NetworkAddressConverter.ToDisplayString(address) + " (" + address + ") was not accepted.");
            }
            //
            ServiceStatusMessage response = new ServiceStatusMessage();
            //
            response.RequestTimestamp = request.Timestamp;
            response.Recipient = address;
            response.Sender = Address;
            //
            context.Send(response);
            //
            AssessmentSchedule();
            //
            return true;
        }

        /// <summary>
        /// Start injection phase.
        /// </summary>
        private void InjectionBegin()
        {
            foreach (var peer in Contingent.Nodes.Where(e => !e.IsLocal && e.IsConnected && !e.WasCertReceived))
            {
                peer.InjectionRequest();
            }
        }

        /// <summary>
        /// Send enhanced service request to remote CUBE node.
        /// </summary>
        internal void SendInjectionRequest(IContingentNodeMonitor guard)
        {
            StatusMessage status = CreateStatusMessage(guard, StatusIntent.Injection);
            //
            SendToNetwork(status);
        }

        /// <summary>
        /// Transition to injection state.
        /// </summary>
        protected void StartInjection()
        {
            // Runs after loading; a node that is already disabled goes straight to Disabled and
            // skips injection.
            if (!_isdisabled)
            {
                SetState(new Injection());
            }
            else
            {
                SetState(new Disabled());
            }
        }

        /// <summary>
        /// Receive injection request.
        /// </summary>
        /// <param name="context">CUBE transaction context refere.</param>
        /// <param name="status">Status message.</param>
        private void Receive_INJECTION(TransactContext context, StatusMessage status)
        {
            Message response;
            //
            IContingentNodeMonitor guard = context.Node;
            //
            try
            {
                guard.ReceiveInject();
                //
                response = new CertificateMessage
                {
                    RequestTimestamp = status.Timestamp,
                    Recipient = guard.Address,
                    Sender = this.Address,
                    Certificates = CS.GetAllCertificates().ToArray()
                };
            }
            catch (Exception error)
            {
                error = error.PruneToSignificant();
                //
                Warning(true, "W4745-02: injection request from " + guard.Address.NetworkName + " failed:", error);
                //
                response = MessageFactory.CreateFailureReport(this, status, FailureReasonCode.CertificateRejected, error.Message);
            }
            //
            context.Send(response);
        }

        /// <summary>
        /// Receive certificate invite response message.
        /// </summary>
        private CertificateMessage AcceptInjection001(IContingentNodeMonitor node, StatusMessage status)
        {
            CertificateMessage response;
            //
            BRIVOTEC.Security.Data.Subject subject = node.Subject;
            //
            List<BRIVOTEC.Security.Data.CubeNetCertificate> certificates = [ ];
            //
            BRIVOTEC.Security.Data.CubeNetCertificate issued = IssueCertificate(subject, BRIVOTEC.Security.Data.CertificateDisposition.Active);
            //
            certificates.Add(issued);
            //
            certificates.Add(this.CS.LookupSubjectCertificate(this.InstanceSubject));
            //
            certificates.AddRange(this.CS.GetPeerCertificates(this.InstanceSubject));
            //
            response = new CertificateMessage
            {
                RequestTimestamp = status.Timestamp,
                Recipient = node.Address,
                Sender = this.Address,
                Certificates = certificates.ToArray()
            };
            //
            Trace(true, LogSeverity.network, "M4061-02: CUBE consensus NODE certificate for [" + subject + "] signer [" + this.InstanceSubject + "] created:", ObjectDebugFormatter.ToDebugString(response));
            //
            node.ReceiveInject();
            //
            return response;
        }

        /// <summary>
        /// Receive certificate message.
        /// </summary>
        private void Receive_CERTIFICATE(TransactContext context, CertificateMessage message)
        {
            ImportCertificates(message.Certificates);
            //
            context.Node.ReceiveCertificate();
        }

        /// <summary>
        /// Start meshing if all peers have the certificates required.
        /// </summary>
        private void StartMeshingIfAppropriate(TransactContext context)
        {
            bool ready = true;
            //
            List<IContingentNodeMonitor> peers = new List<IContingentNodeMonitor>();
            //
            foreach (var peer in Contingent.Nodes.Where(e => !e.IsLocal))
            {
                if (peer.IsInjectionReady)
                {
                    peers.Add(peer);
                }
                else
                {
                    ready = false;
                    break;
                }
            }
            //
            if (ready && peers.Any())
            {
                Trace(true, LogSeverity.success, "M5231-02: ***** READY for MESHING clique " + Contingent.SOCMID.To7String() + " *****");
                //
                foreach (var peer in peers)
                {
                    SendStatusMesh(context, peer);
                }
            }
        }

        /// <summary>
        /// Send mesh message.
        /// </summary>
        internal void SendMeshingRequest(ContingentNodeMonitor guard)
        {
            StatusMessage message = CreateStatusMessage(guard, StatusIntent.None);
            //
            message.Certificates = this.CS.GetAllCertificates().ToArray();
            //
            message.Intent = StatusIntent.Meshing;
            //
            SendToNetwork(message);
        }

        /// <summary>
        /// Receive mesh message.
        /// </summary>
        private void Receive_MESHING(TransactContext context, StatusMessage status)
        {
            context.Node.ReceiveMeshing(status);
            //
            // request messages demand a response
            //
            if (status.IsRequest)
            {
                StatusMessage response = CreateStatusMessage(context.Node, StatusIntent.None);
                //
                response.Certificates = this.CS.GetAllCertificates().ToArray();
                response.RequestTimestamp = status.Timestamp;
                response.Intent = StatusIntent.Meshing;
                //
                context.Send(response);
            }
        }

        /// <summary>
        /// Send mesh response.
        /// </summary>
        private void SendStatusMesh(TransactContext context, IContingentNodeMonitor recipient)
        {
            StatusMessage message = CreateStatusMessage(recipient, StatusIntent.None);
            //
            message.Certificates = this.CS.GetAllCertificates().ToArray();
            message.Intent = StatusIntent.Meshing;
            //
            context.Send(message);
        }

        /// <summary>
        /// Check for meshing complete.
        /// </summary>
        private bool IsMeshingComplete()
        {
            return Contingent.Nodes.Where(e => !e.IsLocal).All(e => e.IsMeshed);
        }

        /// <summary>
        /// Send recovery request.
        /// </summary>
        internal void SendRecoveryRequest(IContingentNodeMonitor node)
        {
            StatusMessage status = CreateStatusMessage(node);
            //
            status.Intent = StatusIntent.Recovery;
            //
            status.LastRTS = node.LastRTS;
            //
            SendToNetwork(status);
        }

        /// <summary>
        /// Validate synchronization data.
        /// </summary>
        private SynchronizationData ValidateSynchronization(SynchronizeMessage message)
        {
            return new SynchronizationData
            {
                LastTimestamp = message.Last,
                LostConsensusKeys = message.Lost != null ? message.Lost : Array.Empty<ConsensusKey>()
            };
        }

        /// <summary>
        /// Apply the synchronization data. If the synchronization is complete, emit a
        /// completion event.
        /// </summary>
        private void ApplySynchronization(IContingentNodeMonitor node, SynchronizationData data)
        {
            int ainsert = 0;
            //
            foreach (var cak in data.LostConsensusKeys)
            {
                // Lost keys from a peer are counted in the trace but never deleted locally, so the
                // applied count stays at 0.
                Trace(true, LogSeverity.restraint, "R5236-03: @ApplySynchronization: ignore delete from [" + node + "].");
            }
            //
            node.SynchronizationReceived(data);
            //
            if (!node.IsSynchronized)
            {
                Trace(ShowSynchronization, "M5216-09: SSSSS apply " + Address.NetworkName + " <- " + node.Address.NetworkName + " applied " + ainsert + " of " + data.LostConsensusKeys.Length + ", now " + this.Urn.Count + " keys in urn.");
            }
            else
            {
                Trace(ShowSynchronization, "M5216-10: SSSSS ready " + Address.NetworkName + " <- " + node.Address.NetworkName + " completed.");
            }
        }

        /// <summary>
        /// Receive recovery message.
        /// </summary>
        private void Receive_RECOVERY(TransactContext context, StatusMessage status)
        {
            IContingentNodeMonitor guard = context.Node;
            //
            SynchronizationData sync = this.Database.Synchronize(Address, guard.Address, status.LastRTS);
            //
            if (sync.LostConsensusKeys.Any())
            {
                Trace(ShowSynchronization, "M5216-10: RRRRR synch " + Address.NetworkName + " -> " + status.Sender.NetworkName + " after " + status.LastRTS.ToString("O") + " push " + sync.LostConsensusKeys.Length + " lost key(s) ...");
            }
            else
            {
                Trace(ShowSynchronization, "M5216-11: RRRRR ready " + Address.NetworkName + " -> " + status.Sender.NetworkName + " after " + status.LastRTS.ToString("O") + " completed.");
                //
                guard.EndRecovery();
            }
            //
            SynchronizeMessage message = new SynchronizeMessage();
            //
            message.RequestTimestamp = status.Timestamp;
            message.Recipient = guard.Address;
            message.Sender = Address;
            message.Last = sync.LastTimestamp;
            message.Lost = sync.LostConsensusKeys;
            message.Routing = this.Routing;
            //
            context.Send(message);
        }

        /// <summary>
        /// If all peers are operational, enter operational state.
        /// </summary>
        private void TryEnterOperational()
        {
            if (State is Recovery)
            {
                if (Contingent.Members.All(e => e.IsOperational) && ContingentValidator.IsContingentComplete(Manifest, Contingent.Members))
                {
                    SetState(new Ready());
                }
            }
        }

        /// <summary>
        /// If all peers are operational, return true.
        /// </summary>
        private bool IsRecoveryCompleted()
        {
            return Contingent.Members.Where(e => !e.IsLocal).All(e => e.IsOperational);
        }

        /// <summary>
        /// Receive synchronization message.
        /// </summary>
        private void Receive_SYNCHRONIZE(TransactContext context, SynchronizeMessage message)
        {
            StatusMessage response = null;
            //
            IContingentNodeMonitor guard = context.Node;
            //
            if (State is Recovery)
            {
                SynchronizationData data = ValidateSynchronization(message);
                //
                if (data != null)
                {
                    ApplySynchronization(guard, data);
                }
                else
                {
                    Warning(true, "W4747-05: synchronization data missing or invalid.");
                }
                //
                if (!guard.IsSynchronized)
                {
                    // Recovery requests repeat until the peer reports it is synchronized.
                    SendRecoveryRequest(context.Node);
                }
            }
            else if (State is Ready)
            {
                response = CreateStatusMessage(guard);
                //
                response.Routing = this.Routing;
            }
            else
            {
                Warning(true, "W4770-14: @Receive_SYNCHRONIZE not in state [" + State + "].");
                //
                ReportUnexpectedMessage(message);
            }
            //
            if (response != null)
            {
                context.Send(response);
            }
        }

        /// <summary>
        /// Send join request.
        /// </summary>
        internal void SendJoinRequest(IContingentNodeMonitor node)
        {
            StatusMessage status = CreateStatusMessage(node, StatusIntent.Join);
            //
            SendToNetwork(status);
        }

        /// <summary>
        /// Send join response.
        /// </summary>
        private void SendJoinResponse(IContingentNodeMonitor node, StatusMessage request)
        {
            StatusMessage response = CreateStatusMessage(node);
            //
            response.RequestTimestamp = request.Timestamp;
            response.Intent = StatusIntent.Join;
            response.SOCMID = this.Contingent.SOCMID;
            //
            SendToNetwork(response);
        }

        /// <summary>
        /// Input validation.
        /// </summary>
        /// <param name="message">Server input message.</param>
        private void ReceiveKeyMessage(TransactContext context, KeyMessage message)
        {
            CheckArgument(message.Key != null, "E4082-01: message [" + message + "] consensus-key required.");
            //
            if (State is Ready)
            {
                // Key messages are processed only in Ready; in any other state the sender gets a
                // NodeUnavailable failure report instead.
                IDistributedState ds = DSM.Acquire(message.Key);
                //
                try
                {
                    ds.Acquire();
                    //
                    if (message is InsertRequest insert)
                    {
                        ds.ReceiveInsert(insert);
                    }
                    else if (message is CongregateMessage congregate)
                    {
                        ds.ReceiveCongregate(congregate);
                    }
                    else if (message is MasterMessage master)
                    {
                        ReceiveMaster(context, ds, master);
                    }
                    else if (message is QueryMessage query)
                    {
                        Receive_QUERY(context, ds, query);
                    }
                    else if (message is AttachMessage attach)
                    {
                        Receive_ATTACH(context, ds, attach);
                    }
                    else if (message is SubscribeMessage subscribe)
                    {
                        Receive_SUBSCRIBE(context, ds, subscribe);
                    }
                    else
                    {
                        throw new InvalidOperationException("E3964-05: message [" + message + "] unexpected.");
                    }
                }
                finally
                {
                    // The distributed state is always released, even when a handler throws, and
                    // the messages produced by the release are sent before the exception
                    // propagates.
                    context.Send(ds.Release());
                }
            }
            else
            {
                Warning(true, "W3954-01: CUBE consensus node is not ready, message [" + message + "] rejected.");
                //
                context.Send(MessageFactory.CreateFailureReport(this, message, FailureReasonCode.NodeUnavailable, "E3948-06: CUBE node " + Address.ToPrintableString() + " is not ready."));
            }
        }

        /// <summary>
        /// Receive master message.
        /// </summary>
        private void ReceiveMaster(TransactContext context, IDistributedState ds, MasterMessage master)
        {
            ds.ReceiveMaster(master);
            //
            RoutingVector[] routing = master.Routing;
            //
            if (routing != null)
            {
                // Routing vectors are paired with master list members by position, so routing[i]
                // belongs to Members[i]; routing must not be longer than the member list.
                foreach (int i in Enumerable.Range(0, routing.Length))
                {
                    UpdateRemoteRoute(master.List.Members[i], routing[i]);
                }
            }
        }

        /// <summary>
        /// Receive and process a Query request.
        /// </summary>
        /// <param name="context">Transaction context.</param>
        /// <param name="ds">Distributed state referral.</param>
        /// <param name="request">Query request message.</param>
        private void Receive_QUERY(TransactContext context, IDistributedState ds, QueryMessage request)
        {
            IFunctionCallContext target = CreateCallContext(context.Ticket);
            //
            QueryParameters query = request.Parameters;
            //
            IEnumerable<DRATAVEL.Data.AttachResult> results = DSR.ReadAttachments(ds, target, query);
            //
            QueryMessage response = MessageFactory.CreateQueryResponse(request, results);
            //
            context.Send(response);
        }

        /// <summary>
        /// Receive and process an attachment function request.
        /// </summary>
        /// <param name="ds">State.</param>
        /// <param name="request">Message.</param>
        private void Receive_ATTACH(TransactContext context, IDistributedState ds, AttachMessage request)
        {
            // Attachments are written only on the master of the key; in any other state the
            // request is rejected before anything is written.
            if (!(ds.State is Master))
            {
                throw new VerificationException("E4081-10: CUBE message ATTACH was not accepted in [" + ds.State + "] state.");
            }
            //
            DateTime lastModified;
            //
            AttachMessage response = new AttachMessage();
            //
            response.RequestTimestamp = request.Timestamp;
            response.Recipient = request.Sender;
            response.Sender = request.Recipient;
            response.Key = ds.Key;
            //
            IFunctionCallContext target = this.CreateCallContext(context.Ticket);
            response.Results = DSR.WriteAttachments(ds, target, request.Radicals).ToList();
            //
            lastModified = response.Results.Select(e => e.UpdateTime).Max();
            ds.UpdateLastModifiedAttachment(lastModified);
            //
            PushReplication(ds);
            //
            context.Send(response);
        }

        /// <summary>
        /// Receive and process a subscribe request.
        /// </summary>
        private void Receive_SUBSCRIBE(TransactContext context, IDistributedState ds, SubscribeMessage subscribe)
        {
            ConsensusKey cak = subscribe.Key;
            BRIVOTEC.Security.IContingentAccessTicket ticket = context.Ticket;
            NetworkAddress listener = subscribe.Sender;
            //
            CheckArgument(ticket != null, "E5239-04: contingent ticket required.");
            //
            SubscribeRequest r = new SubscribeRequest();
            //
            if (subscribe.Enable)
            {
                // The key bytes become a single stream key, added to the subscription when
                // enabling and removed when disabling.
                r.Add = new StreamKeySet().WithStreamKey(cak.Bytes);
            }
            else
            {
                r.Remove = new StreamKeySet().WithStreamKey(cak.Bytes);
            }
            //
            CUBEFunctionDriver.Subscribe(CreateCallContext(ticket), r);
            //
            Notifications.Register(cak, listener, ticket);
            //
            SubscribeMessage response = new SubscribeMessage();
            //
            response.RequestTimestamp = subscribe.Timestamp;
            response.Sender = Address;
            response.Recipient = listener;
            response.Key = subscribe.Key;
            //
            context.Send(response);
        }

        protected virtual void OnObserverStart(IReplicationObserver observer)
        {

        }

        protected virtual void OnObserverComplete(IReplicationObserver observer)
        {

        }

        /// <summary>
        /// Runs off the processing thread after its first await, so it only reports back by queuing
        /// a ReplicationCompleteEvent; state must not be touched directly after the await. Any
        /// failure, including the timeout, is captured as the event error rather than thrown,
        /// because an async void method has no caller to receive it.
        /// </summary>
        private async void ReplicationWork(ReplicationBeginEvent e)
        {
            Exception error = null;
            //
            ConsensusReplicationResult result = null;
            //
            try
            {
                Trace(ShowReplication, "M4755-53: CUBE replication " + (e.Push ? "PUSH" : "PULL") + " start ...");
                //
                foreach (IReplicationObserver observer in e.Observers)
                {
                    OnObserverStart(observer);
                }
                //
                IEnumerable<Task<ConsensusReplicationResult>> observers = e.Observers.Select(o => o.Start());
                //
                Task<ConsensusReplicationResult[]> awaited = Task.WhenAll(observers);
                // Replication waits at most 5000 ms for all observers together. When the delay
                // wins, the observer tasks keep running and their results are discarded.
                Task timeout = Task.Delay(5000);
                if (await Task.WhenAny(awaited, timeout) == timeout)
                {
                    throw new TimeoutException("E5237-05: FATAL: replication timeout.");
                }

                // Reading Result here does not block, because WhenAny has already shown that the
                // WhenAll task finished; a faulted observer rethrows as an AggregateException into
                // the catch below.
                ConsensusReplicationResult[] results = awaited.Result;

                result = ReplicationResultsAggregate(results);
            }
            catch (Exception error1)
            {
                Warning(true, "W5205-14: CUBE replication failed: " + error1.Message, error1);
                error = error1;
            }
            //
            this.QueueEvent(new ReplicationCompleteEvent(e, result, error));
        }

        /// <summary>
        /// Aggregate the replication results of all observers.
        /// </summary>
        private ConsensusReplicationResult ReplicationResultsAggregate(ConsensusReplicationResult[] results)
        {
            // Only the first observer's result is kept. First throws on an empty array, so a push
            // event with no observers (a master list of one member) fails here and completes with
            // that error.
            return results.First();
        }

        /// <summary>
        /// Complete a replication event.
        /// </summary>
        private void ReplicationComplete(ReplicationBeginEvent e, Exception error)
        {
            error = error?.PruneToSignificant();
            //
            if (error != null)
            {
                Warning(true, "M4755-03: CUBE replication " + (e.Push ? "PUSH" : "PULL") + " failed: " + error.Message, error);
            }
            else
            {
                Trace(Verbose, "W4755-04: CUBE replication [" + e.ML + "] completed " + e.Result.NumberOfRecords + " record(s):", ObjectDebugFormatter.ToDebugString(e.Result));
            }
            //
            Task.Factory.StartNew(() =>
            {
                e.Complete(error);
            });
        }

        /// <summary>
        /// Dequeues at most one event per call; a further event waits until the current one's
        /// completion triggers the next flush.
        /// </summary>
        private void ReplicationFlush()
        {
            if (!_replicating && 0 < _replqueue.Count)
            {
                ReplicationBeginEvent @event = _replqueue.Dequeue();
                _replicating = true;
                ReplicationWork(@event);
            }
        }

        private void BalancingTrigger()
        {
            EnsureIsProcessing();
            //
            foreach (ConsensusKey key in this.RefreshMonitor.GetNextConsensusKeysToRefresh())
            {
                Trace(ShowTasks, "M3961-04: trigger refresh insert " + key + " ...");
                //
                Message input = MessageFactory.CreateInsertRequest(this, key, this.Address);
                //
                SendToNetwork(input);
            }
        }

        /// <summary>
        /// Achieve synchronization of a DS with the master list via replication.
        /// </summary>
        /// <param name="ds">DS entry to be initially synchronized.</param>
        public async void SynchronizeBegin(IDistributedState ds)
        {
            try
            {
                // Any failure is only logged. The completion event is queued even when the pull
                // fails, so the distributed state always leaves synchronization.
                await PullReplication(ds);
            }
            catch (Exception e)
            {
                Warning(true, "W5211-17: CUBE master [" + ds + "] synchronization error (not handled):", e);
            }
            //
            this.QueueEvent<SynchronizeCompleteEvent>(new SynchronizeCompleteEvent(ds));
        }

        /// <summary>
        /// Perform ultimate processing when synchronization event is detected.
        /// </summary>
        /// <param name="e">Input event.</param>
        private void ProcessSynchronizationComplete(SynchronizeCompleteEvent e)
        {
            IDistributedState ds = e.DS;
            //
            IEnumerable<Message> output;
            //
            try
            {
                ds.Acquire();
                //
                ds.SynchronizeComplete();
            }
            finally
            {
                // Release runs even if completion throws; the messages it returns are sent only
                // when no exception escaped.
                output = ds.Release();
            }
            //
            foreach (var message in output)
            {
                SendToNetwork(message);
            }
        }

        /// <summary>
        /// Update the last modifed referral for contingent node.
        /// </summary>
        /// <param name="address">Referral.</param>
        private void ContingentMemberSetModified(NetworkAddress address)
        {
            // Changes are debounced: each change pushes the address's write time 0.5 s forward, so
            // bursts of route or node changes produce one database write per address.
            lock (_memberwdq)
            {
                _memberwdq[address] = DateTime.UtcNow.AddSeconds(0.5);
            }
        }

        /// <summary>
        /// Add all peer nodes to the database contingent peer table.
        /// </summary>
        private void ContingentMembersToDatabase()
        {
            DateTime now = DateTime.UtcNow;
            //
            EnsureIsProcessing();
            //
            IEnumerable<NetworkAddress> input;
            //
            lock (_memberwdq)
            {
                // The ready addresses are copied out and removed inside the lock, and the database
                // writes happen after it is released, so the lock is never held across database
                // calls.
                input = _memberwdq.Where(p => p.Value <= now).Select(p => p.Key).ToList();
                //
                foreach (NetworkAddress address in input)
                {
                    _memberwdq.Remove(address);
                }
            }
            //
            foreach (NetworkAddress address in input)
            {
                ContingentMemberRegister(address);
            }
        }

        /// <summary>
        /// Report contingent node status to database.
        /// </summary>
        /// <param name="address">Contingent node address.</param>
        private void ContingentMemberRegister(NetworkAddress address)
        {
            IContingentNodeMonitor guard = GetNodeGuard(address);
            //
            if (guard != null)
            {
                ContingentMemberRegister(guard);
            }
        }

        /// <summary>
        /// Report contingent node status to database.
        /// </summary>
        private void ContingentMemberRegister(IContingentNodeMonitor guard)
        {
            ContingentMemberSetupData data = new ContingentMemberSetupData();
            //
            data.LNA = guard.Address;
            data.LastModified = guard.LastModified;
            data.State = guard.NodeState;
            //
            RoutingVector a = RT.GetRoute(data.LNA);
            //
            if (a != null)
            {
                data.RoutingVersion = a.Version;
                data.NumberOfKeys = a.Quotient;
            }
            //
            this.Database.ContingentMemberRegister(this.Address, data);
            //
            Trace(Verbose, LogSeverity.debug, "M5235-03: CUBE contingent node " + guard.NetworkName + " state persisted:", ObjectDebugFormatter.ToDebugString(data));
        }

        /// <summary>
        /// Send notification message.
        /// </summary>
        internal void SendNotification(NetworkAddress recipient, ConsensusKey key)
        {
            NotificationMessage message = new NotificationMessage();
            //
            message.Recipient = recipient;
            message.Key = key;
            //
            Trace(ShowNotifications, "R5238-51: key " + key.To7String() + " notification to " + recipient.ToPrintableString(), ObjectDebugFormatter.ToDebugString(message));
            //
            SendToNetwork(message);
        }

        /// <summary>
        /// Create an authorization ticket for a call.
        /// </summary>
        /// <param name="ticket">Contingent access ticket.</param>
        /// <returns>Call authorization ticket.</returns>
        protected DRATAVEL.Security.IAuthorizationTicket CreateAuthorizationTicket(BRIVOTEC.Security.IContingentAccessTicket ticket)
        {
            DRATAVEL.Security.AuthorizationTicket authorization = new DRATAVEL.Security.AuthorizationTicket();
            //
            authorization.Origin = ToString();
            //
            if (ticket != null)
            {
                authorization.UserName = ticket.UserName;
                authorization.AuthenticationMethod = "access-ticket";
                authorization.KeyIdentifier = ticket.UserKey.KeyIdentifier;
                authorization.SessionIdentifier = ticket.TicketKey.ToBase32();
                authorization.IsAuthenticated = true;
            }
            else
            {
                authorization.UserName = "anonymous";
            }
            //
            return authorization;
        }

        protected virtual BRIVOTEC.Security.IContingentAccessTicket GetMessageTicket(Message request)
        {
            return null;
        }

        public void PerformTasks()
        {
            EnsureIsProcessing();
            //
            this.DSM.PerformTasks();
            //
            BalancingTrigger();
            //
            ContingentMembersToDatabase();
        }

        protected virtual void ShutdownWork()
        {
            this.QueueEvent<ShutdownCompleteEvent>(new ShutdownCompleteEvent());
        }

        protected void CheckArgument(bool condition, string message)
        {
            if (!condition)
            {
                // A null message falls back to a generic text so that the thrown exception always
                // carries a message.
                message = message ?? "E4082-02: argument check failed.";
                //
                throw new ArgumentException(message);
            }
        }

        private DateTime ComputeLastRTS(DateTime lastrts)
        {
            // Yields whichever is later, the given time or the stored last RTS. Example: a given
            // 10:00 against a stored 10:05 gives 10:05.
            return lastrts < SetupData.LastRTS ? SetupData.LastRTS : lastrts;
        }

        protected abstract class NodeState : StateBase
        {
            /// <summary>
            /// Times this node entered the state.
            /// </summary>
            public DateTime TimeEntered { get; set; }

            public NodeState() : base()
            {
                TimeEntered = DateTime.UtcNow;
            }
        }

        protected abstract class Setup : NodeState
        {

        }

        protected class Loading : NodeState
        {
        }

        protected class Injection : NodeState
        {
        }

        protected class Recovery : NodeState
        {
        }

        protected class Ready : NodeState
        {
        }

        protected class Disabled : NodeState
        {
        }

        protected class Stopped : Disabled
        {
        }

        protected class Shutdown : NodeState
        {
        }

        protected class StartEvent : EventBase
        {
        }

        protected class StopEvent : EventBase
        {
        }

        protected class LoadDatabaseStartEvent : EventBase
        {
        }

        protected class LoadDatabaseCompleteEvent : EventBase
        {
        }

        private class AssessmentEvent : EventBase
        {
        }

        protected class ContingentSynchronizedEvent : EventBase
        {
        }

        protected class NodeSetChangedEvent : EventBase
        {          
        }

        protected class NodeEntryChangedEvent : EventBase
        {
            public IContingentNodeMonitor Entry { get; }

            public NodeEntryChangedEvent(IContingentNodeMonitor sender)
            {
                Entry = sender;
            }
        }

        protected class MemberCaptureEvent : EventBase
        {
            public NetworkAddress Address { get; }

            public MemberCaptureEvent(NetworkAddress address)
            {
                Address = address;
            }
        }

        protected class TransactEvent : WaitableEventTaskBase<TransactContext, Message[]>
        {
            public TransactEvent(TransactContext parameters)
                : base(parameters)
            {

            }
        }

        protected class ReplicationBeginEvent : WaitableEventTaskBase<BRIVOTEC.Consensus.Data.ConsensusReplicationResult>
        {
            public NetworkAddress[] AddressList { get; }

            public DateTime LastModifiedMaster { get; }

            public MasterList ML { get; }

            public HashSet<IReplicationObserver> Observers { get; }

            public bool Push { get; }

            public ReplicationBeginEvent(IDistributedState ds, bool push)
            {
                Push = push;
                ML = ds.MasterList ?? throw new ArgumentNullException();
                LastModifiedMaster = ds.LastModifiedMaster;
                Observers = new HashSet<IReplicationObserver>();
                // Push targets every member except the first; pull targets only the first member.
                // Example: members [A,B,C] give [B,C] for push and [A] for pull.
                AddressList = ML.Members.Skip(push ? 1 : 0).Take(push ? int.MaxValue : 1).ToArray();
            }

            public ReplicationBeginEvent WithObserver(IReplicationObserver observer)
            {
                Observers.Add(observer);
                //
                return this;
            }

            public ReplicationBeginEvent WithObservers(IEnumerable<IReplicationObserver> observers)
            {
                foreach (IReplicationObserver observer in observers)
                {
                    Observers.Add(observer);
                }
                //
                return this;
            }
        }

        protected class ReplicationCompleteEvent : EventBase
        {
            public ReplicationBeginEvent Trigger { get; }

            public Exception Error { get; }

            public ReplicationCompleteEvent(ReplicationBeginEvent trigger, ConsensusReplicationResult result, Exception error)
            {
                // The result is stored on the trigger event here, before ReplicationComplete reads
                // it for tracing.
                Trigger = trigger;
                Trigger.Result = result;
                Error = error;
            }
        }

        protected class DisposeEvent : WaitableEventTaskBase<int>
        {

        }

        protected class ShutdownBeginEvent : EventBase
        {

        }

        protected class ShutdownCompleteEvent : EventBase
        {

        }

        protected class ErrorEvent : EventBase
        {
            public Exception Error { get; }

            public ErrorEvent(Exception error)
            {
                Error = error;
            }
        }

        private class StatusIndicators
        {
            public bool IsResponse;
            public bool Injection;
            public bool Recovery;
            public bool Meshing;
            public bool Join;
        }

        private class AddressStatus
        {
            public DateTime LastUpdated;
            public bool IsNodeSigner;
        }

        private class SynchronizeCompleteEvent : EventBase
        {
            public IDistributedState DS { get; }

            public SynchronizeCompleteEvent(IDistributedState ds)
            {
                DS = ds;
            }
        }
    }
}
