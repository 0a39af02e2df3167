/*
 * Runs one consensus node of a contingent as an event-driven state machine, and handles the
 * messages that reach it. Start moves it through the setup states, each entered by OnEnterState:
 * fetch the manifest, open the database and derive the node address, load (base class), connect to
 * the manifest endpoints, look up and then publish the service. Publishing leads to
 * StartInjection. Handlers registered in the constructor run queued events; failures become
 * ErrorEvent and the Failed state, which adapter ticks retry. Transact sends consensus messages to
 * the base class, answers quota inquiries, matches responses to pending requests, and sends
 * relayed requests to subsystems on background tasks. Most services are Lazy, and some read
 * Address, which exists only after DatabaseSetup.
 */
using BRIVOTEC.Contingent;
using BRIVOTEC.Converters;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Infrastructure;
using BRIVOTEC.Network;
using MessageKind = BRIVOTEC.Network.MessageKind;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Exceptions;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Consensus.Database.Abstract;
using BRIVOTEC.Consensus.Network;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Security;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Network.Abstract;
using BRIVOTEC.Security.Data;
using DRATAVEL.Security;
using BRIVOTEC.Consensus.Replication;
using BRIVOTEC.Storage;
using BRIVOTEC.Storage.Abstract;
using Common;
using Common.Stateful;
using DORLERIA.Extensions;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Consensus.Abstract;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using System.Runtime.CompilerServices;

namespace BRIVOTEC.Consensus
    {
    using static DigestFormatter;
    using Database;
    using Infrastructure;
    using Security.Data;
    using BRIVOTEC.Storage.Data;
    using System.Text.Encodings.Web;
    using BRIVOTEC.Consensus.Database;
    using BRIVOTEC.Consensus.Replication;
    using static BRIVOTEC.Consensus.NetworkConsensusNode;

    public partial class NetworkConsensusNode : ConsensusNode, INetworkNodeOptions, ICubeRepositoryDispatcher, INetworkManagementNode
        {
        /// <summary>
        /// Seconds between periodic service lookups; TriggerServiceLookup adds it to the time of
        /// the last lookup result.
        /// </summary>
        public const double                             ServiceRefreshInterval = 60;

        /// <summary>
        /// Each Lazy below is built on first access by the factory set in the constructor. Storage
        /// and replication read Address, so they must not be touched before DatabaseSetup assigns
        /// it.
        /// </summary>
        readonly Lazy<CubeNetPublicKeyInfo>             _instancekeypair;
        readonly Lazy<ReplicationService>               _replicationserivce;
        readonly Lazy<AuthenticationHost>               _authenticationmanager;
        readonly Lazy<ContingentControlHandler>         _controlhandler;
        readonly Lazy<CubeHostAccessControl>            _accesscontrol;
        readonly Lazy<HostSessionManager>               _sessionmanager;
        readonly Lazy<ILocalStreamRepository>           _lsr;
        readonly Lazy<IStorageService>                  _storage;
        readonly Lazy<DORLERIA.Security.PfxProtectionService> _pps;
        readonly Lazy<global::Security.Context.ISecurityContext> _appsec;
        /// <summary>
        /// Set by ProcessManifest while in SetupManifest; AdapterConnect reads its endpoints later.
        /// </summary>
        private IContingentManifest                     _manifest;
        /// <summary>
        /// Assigned by DatabaseOpen; Database, ConnectionFactory and everything built from them are
        /// unusable before that.
        /// </summary>
        private IBRIVOTECDA                             _databaseaccessor;
        /// <summary>
        /// Derived in DatabaseSetup from the network name and the instance public key; null until
        /// then.
        /// </summary>
        private NetworkAddress                          _address;
        /// <summary>
        /// Tracks whether OnAdapterTick is attached to Adapter.Tick, so AdapterTickControl never
        /// adds or removes the handler twice.
        /// </summary>
        bool                                            _ticksubsribed;
        object                                          _transactlock = new object();
        public IHostAccessControl                       AccessControl               { get => _accesscontrol.Value; }
        public override INetworkAdapter                 Adapter                     { get; }
        public override NetworkAddress                  Address                     { get => _address; }
        public global::Security.Context.ISecurityContext ApplicationSecurity        => _appsec.Value;
        private DORLERIA.Security.PfxProtectionService       AppSec                      => _pps.Value;
        internal AuthenticationHost                     Authentication              => _authenticationmanager.Value;
        public string                                   ConnectionString            { get; }
        public override string                          ContingentName              { get; }
        internal ContingentControlHandler               Control                     { get => _controlhandler.Value; }

        public override IBRIVOTECDA Database { get => _databaseaccessor; }
        /// <summary>
        /// Gets the certificate manager associated with this CUBE node.
        /// </summary>
        public IClientCertificateManager                CCM                        { get;  }
        /// <summary>
        /// Casts the database accessor to a connection source. Before DatabaseOpen, Database is
        /// null and reading ConnectionFactory throws NullReferenceException; an accessor that is
        /// not a connection source throws InvalidCastException.
        /// </summary>
        internal Func<System.Data.IDbConnection>        ConnectionFactory           => ((DRATAVEL.SQL.Abstract.IDatabaseConnectionSource)Database).ConnectionFactory;

        protected int                                   DatabaseNodeID              { get; private set; }
        internal override CubeNetPublicKeyInfo          InstanceKeyPair             => _instancekeypair.Value;
        public bool                                     IsServicePublished          { get; private set; }
        /// <summary>
        /// Shared by the instance key and the application credential. For example, contingent
        /// "alpha" on network "node1" gives "alpha_node1.pfx"; the contingent part is already lower
        /// case because the constructor lowercases it.
        /// </summary>
        private string                                  KeyContainerFileName        { get => $"{ContingentName}_{NetworkName}.pfx"; }
        public override IContingentManifest             Manifest                    { get => _manifest; }
        private HostManifestManager                     ManifestManager             { get; }
        internal HostSessionManager                     SessionManager              => _sessionmanager.Value;
        public string                                   LocalDirectory              { get; }

        protected ILocalStreamRepository                LSR                         => _lsr.Value;
        public override string                          NetworkName                 { get; }
        public override BRIVOTEC.Security.ISecurityProvider NetworkSecurity             => Adapter.GetService<BRIVOTEC.Security.ISecurityProvider>();
        protected override ContingentNotificationMapper Notifications               { get; }
        internal IReplicationService                    Replication                 => _replicationserivce.Value;
        internal RequestMonitor                         Requests                    { get; }
        private HostRetentionManager                    RetentionManager            { get; }
        /// <summary>
        /// Timestamp of the last lookup request sent; compared with ServiceLookupResultReceived to
        /// tell whether a lookup is still outstanding.
        /// </summary>
        protected DateTime                              ServiceLookupRequestPending { get; private set; }
        /// <summary>
        /// Timestamp carried by the last lookup response; starts at default(DateTime), so periodic
        /// lookups wait for the first result.
        /// </summary>
        protected DateTime                              ServiceLookupResultReceived { get; private set; }
        protected IStorageService                       Storage                     => _storage.Value;
        /// <summary>
        /// Registers the consensus message types once per process, before any node is constructed.
        /// </summary>
        static NetworkConsensusNode                                                  () { ConsensusCommonSetup.RegisterMessageTypes(); }

        /// <summary>
        /// Only stores arguments and wires up state. Services stay unbuilt until first use, and
        /// nothing runs until Start queues a StartEvent.
        /// </summary>
        public NetworkConsensusNode(INetworkAdapter adapter, string networkname, string database, string contingent, string localdirectory = null)
            {
            Adapter                     = adapter       ?? throw new ArgumentNullException(nameof(adapter));
            ConnectionString            = database      ?? throw new ArgumentNullException(nameof(database));
            // Lowercasing happens before the null check, so a null contingent still reaches the
            // throw; "Alpha" is stored as "alpha".
            ContingentName              = contingent?.ToLower() ?? throw new ArgumentNullException(nameof(contingent)) ;
            // The optional parameter still must be supplied: its null default throws
            // ArgumentNullException here.
            LocalDirectory              = localdirectory ?? throw new ArgumentNullException(nameof(localdirectory));
            Requests                    = new RequestMonitor(this);
            CCM                         = new ContingentClientCertificateStore();
            NetworkName                 = networkname   ?? throw new ArgumentNullException(nameof(networkname));
            Notifications               = new ContingentNotificationMapper(this);
            RetentionManager            = new HostRetentionManager();
            ManifestManager             = new HostManifestManager();
            _lsr                        = new Lazy<ILocalStreamRepository>(ValidateLSR);
            _storage                    = new Lazy<IStorageService>(CreateStorage);
            _instancekeypair            = new Lazy<CubeNetPublicKeyInfo>(ValidateInstanceKeyPair);
            _replicationserivce         = new Lazy<ReplicationService>(CreateReplicationService);
            _authenticationmanager      = new Lazy<AuthenticationHost>(CreateAuthenticationManager);
            _sessionmanager             = new Lazy<HostSessionManager>(ValidateSessionManager);
            _controlhandler             = new Lazy<ContingentControlHandler>(ValidateControlHandler);
            _pps                        = new Lazy<DORLERIA.Security.PfxProtectionService>(() => new DORLERIA.Security.PfxProtectionService());
            _appsec                     = new Lazy<global::Security.Context.ISecurityContext>(ValidateApplicationSecurity);
            _accesscontrol              = new Lazy<CubeHostAccessControl>(ValidateAccessControl);
            // Each event type is bound to one handler; QueueEvent later routes a queued instance
            // of that type to it.
            AddHandler<StartEvent>(ProcessStart);
            AddHandler<StopEvent>(ProcessStop);
            AddHandler<DatabaseSetupEvent>(ProcessDatabaseSetup);
            AddHandler<DatabaseConnectedEvent>(ProcessDatabaseConnected);
            AddHandler<ContingentConnectedEvent>(ProcessContingentConnected);
            AddHandler<ServiceLookupResultEvent>(ProcessServiceLookupResult);
            AddHandler<ServiceLookupUnsuccessfulEvent>(ProcessServiceLookupUnsuccessful);
            AddHandler<ServicePublishResultEvent>(ProcessServicePublishResult);
            AddHandler<ManifestEvent>(ProcessManifest);
            AddHandler<ErrorEvent>(ProcessError);
            AddHandler<TickEvent>(ProcessTick);
            }

        protected virtual bool                                                        ShowSetup         => ClassTrace.IsTraceEnabled(typeof(ConsensusNodeSetupTraceFlag));
        protected virtual bool                                                        ShowContingent    => ClassTrace.IsTraceEnabled(typeof(ConsensusNodeContingentTraceFlag));
        protected virtual bool                                                        ShowAccessControl => ClassTrace.IsTraceEnabled(typeof(ConsensusNodeAccessControlTraceFlag));
        /// <summary>
        /// Tick events arrive with every adapter tick and are left out of event tracing.
        /// </summary>
        protected override bool                                                       ShouldShowEvent(object e) => e is not TickEvent;
        /// <summary>
        /// Builds the local stream repository on first use of LSR. An empty directory or one that
        /// does not exist on disk throws NotSupportedException, and so does any call context
        /// creation that reads LSR.
        /// </summary>
        private ILocalStreamRepository                                                ValidateLSR()
            {
            if (string.IsNullOrEmpty(LocalDirectory))
                throw new NotSupportedException("E4751-14: CUBE node LSR not supported.");
            if (!System.IO.Directory.Exists(LocalDirectory))
                throw new NotSupportedException("E4751-15: CUBE node LSR directory not found.");
            ILocalStreamRepository lsr = new DORLERIA.Streams.Caching.LocalStreamRepository(LocalDirectory);
            Trace(Verbose, $"M4751-16: CUBE node '{NetworkName}' using LSR '{LocalDirectory}'.");
            return lsr;
            }
        private AuthenticationHost                                                    CreateAuthenticationManager() => new(this);
        private HostSessionManager                                                    ValidateSessionManager() => new(this);
        private ContingentControlHandler                                              ValidateControlHandler() => new(this);
        /// <summary>
        /// Obtains the instance key through NetworkSecurity from the container file named by
        /// KeyContainerFileName. The network name is the user name and the contingent the
        /// organization unit. DatabaseSetup reads it to derive the node address.
        /// </summary>
        private CubeNetPublicKeyInfo                                                  ValidateInstanceKeyPair()
            {
            string keycontainerfilename = KeyContainerFileName;
            CubeNetPublicKeyInfo instancekeypair = NetworkSecurity.CreatePublicKey(keycontainerfilename, new CubeCredentialParameters() { UserName = NetworkName, OrganizationUnit = ContingentName });

            Trace(Verbose, $"U4068-02: using key {DigestFormatter.To20String(instancekeypair.KeyIdentifier)} format {instancekeypair.Format} from '{keycontainerfilename}/{NetworkSecurity.SecurityDirectory}':", ObjectDebugFormatter.ToDebugString(instancekeypair), instancekeypair.KeyCertificate.Subject);
            return instancekeypair;
            }
        /// <summary>
        /// Opens the application credential from the same container file name, placed in the
        /// network security directory; read by SetupStorage and by the repository dispatcher's
        /// Security.
        /// </summary>
        private global::Security.Context.ISecurityContext ValidateApplicationSecurity()
        {
            // the credential file lives in the network security directory
            string keycontainerpath = System.IO.Path.Combine(NetworkSecurity.SecurityDirectory, KeyContainerFileName);
            return AppSec.OpenCredential(new DORLERIA.Security.Data.CredentialParameters()
            {
                FileName = keycontainerpath,
                Password = global::Security.PasswordFactory.FromPlainText(""),
            });
        }
        /// <summary>
        /// The access control works with a call context bound to the supervisor ticket, not to the
        /// caller's ticket.
        /// </summary>
        private CubeHostAccessControl                                                 ValidateAccessControl() => new(CreateCallContext(SupervisorTicket));
        /// <summary>
        /// Reads Address, so the first use of Storage must come after DatabaseSetup has assigned
        /// it.
        /// </summary>
        private IStorageService                                                       CreateStorage()
            {
            IStorageService storage = new FENRIVIKStorageService(Address);
            Trace(Verbose, $"U4751-02: CUBE using storage driver [{storage}].");
            return storage;
            }
        /// <summary>
        /// The replication service opens connections through ConnectionFactory and sends its
        /// replies with SendResponse, which dispatches them unchanged. Its tag is the address's
        /// network name, which also needs DatabaseSetup to have run.
        /// </summary>
        private ReplicationService                                                    CreateReplicationService()
            {
            var replication = new ReplicationService(ConnectionFactory, SendResponse, CCM);
            replication.Tag = Address.NetworkName;
            Trace(false, $"U4755-06: using replication driver [{replication}].");
            return replication;
            }

        /// <summary>
        /// Start and Stop only queue events; the transitions happen in ProcessStart and ProcessStop
        /// on the event thread.
        /// </summary>
        public override void Start() => QueueEvent(new StartEvent());
        public override void Stop() => QueueEvent(new StopEvent());

        #region INetworkNode
        /// <summary>
        /// Lists the five relay message kinds this node wants relayed to it; any other type
        /// identifier gives false.
        /// </summary>
        bool WantMessageTypeRelay(ushort mtus) => ((MessageKind)mtus) switch
            {
            MessageKind.ReplicationMessage          => true,
            MessageKind.StorageMessage              => true,
            MessageKind.AuthenticationMessage       => true,
            MessageKind.ClientAuthenticationMessage => true,
            MessageKind.ClientStatus                => true,
            _                                       => false,
            };
        /// <summary>
        /// Non-relay messages are never wanted; a relay message is wanted only if its type
        /// identifier maps to one of the kinds above.
        /// </summary>
        public bool                                   WantRelay                   (Message message)
            => ((message as RelayMessage) is {} rmsg) && WantMessageTypeRelay(rmsg.Type.TypeID);
        #endregion
        string                                        INetworkManagementNode.Label { get => "CUTY_" + Address.NetworkName; }
        #region ICubeRepositoryServer
        global::Security.Context.ISecurityContext                ICubeRepositoryDispatcher.Security
            => ApplicationSecurity;
        IEnumerable<ICubeRepositoryServer>                              ICubeRepositoryDispatcher.Servers
            => Enumerable.Empty<ICubeRepositoryServer>();
        string[]                                    ICubeRepositoryDispatcher.Services
            => new string[0];
        string                                      ICubeRepositoryDispatcher.RepositoryName
            => "R5205-05:TODO:RepositoryName";
        /// <summary>
        /// The signer reference is not consulted; the grant depends only on the ticket and the
        /// level. A grant is traced at debug severity and a rejection at error severity.
        /// </summary>
        bool                                        ICubeRepositoryDispatcher.CheckAccess(IAuthorizationTicket ticket, PermissionLevel level, global::Security.Context.SignerReference sigref)
            {
            var grant = AccessControl.CheckAccess(ticket, level);
            Trace(ShowAccessControl, grant?LogSeverity.debug:LogSeverity.error, $"R5205-05: user '{ticket.UserName}' access '{level}' was {(grant ? "granted" : "rejected")}.");
            return grant;
            }
        bool                                        ICubeRepositoryDispatcher.InvalidateAccess(params string[] names)
            => AccessControl.InvalidateAccess(names);

        #endregion

        /// <summary>
        /// A null ticket falls back to AnonymousTicket. The context's DA ends up as an accessor
        /// that BRIVOTECDatabaseFactory creates for this ticket, replacing the shared Database set
        /// a few steps earlier. ConnectionFactory, and therefore DatabaseOpen, must already have
        /// run.
        /// </summary>
        protected override IFunctionCallContext                                       CreateCallContext(IAuthorizationTicket ticket = null)
            {
            ticket          = ticket ?? AnonymousTicket;
            var fcc         = new NetworkCallContext(this);
            fcc.Ticket      = ticket;
            fcc.DA          = Database;
            fcc.LSR         = LSR;
            fcc.HC          = this;
            fcc.DispatcherR = this;
            fcc.Notifications = NotifySink;
            fcc.DA          = BRIVOTECDatabaseFactory.CreateDatabase(ConnectionFactory, ticket, NotifySink);

            return fcc;
            }
        /// <summary>
        /// Picks one of three paths by input type: consensus messages go to the base class, quota
        /// inquiries are answered here, and everything else goes by whether it is a response or a
        /// request. Only the quota path fills responses. Relay requests send their replies from
        /// background work, so context.Send gets an empty sequence for them.
        /// </summary>
        protected override void                                                Transact(TransactContext context)
            {
            var messagehandled = false;
            var responses = Enumerable.Empty<Message>();
            var ticket = context.Ticket;
            if (context.Input is ConsensusMessage)
            {
                base.Transact(context);
                messagehandled = true;
            }
            else
                switch (context.Input)
                {
                    case QuotaControlMessage msg:
                        // ToList runs the deferred OnQuotaInquiry iterator here, so its trace and
                        // response are produced inside this transaction.
                        responses = OnQuotaInquiry(msg).ToList();
                        messagehandled = true;
                        break;
                    default:
                        if (context.Input.IsResponse)   messagehandled = ReceiveResponse(context); 
                        else                            messagehandled = ReceiveRequest(context);
                        break;
                }
            // Any path that returns false, including an unmatched response, also produces this
            // warning.
            if (!messagehandled)
                Warning(Verbose, $"W4056-14: CUBE node message [{context.Input}] was not handled:", context.Input.ToDebugString());
            context.Send(responses);
            }
        /// <summary>
        /// Only service status and relay requests are recognised; any other request returns false
        /// and Transact warns.
        /// </summary>
        private bool                                                                ReceiveRequest(TransactContext context)
            => context.Input switch
                {
                ServiceStatusMessage msg    => ReceiveServiceStatusRequest(context,msg),
                RelayMessage msg            => ReceiveRelayRequest(context),
                _                           => false,
                };

        /// <summary>
        /// Sends a relay request to the subsystem for its kind. Each handled branch starts
        /// background work and returns at once; replies and failure reports are sent later with
        /// SendToNetwork. An unknown kind gets a NotSupportedException failure report right away
        /// and returns false.
        /// </summary>
        private bool ReceiveRelayRequest(TransactContext context)
        {
            var messagehandled = false;
            var rm = context.Input as RelayMessage;
            var responses = Enumerable.Empty<Message>();
            var ticket = context.Ticket;
            // Checks that this runs on the processing thread, where call contexts are created
            // before work moves to other threads.
            EnsureIsProcessing();
            switch ((MessageKind)rm.Type.TypeID)
            {
                case MessageKind.StorageMessage:
                    ReceiveFunctionalRequest(rm, ticket, ReceiveStorageRequest);
                    messagehandled = true;
                    break;
                case MessageKind.ReplicationMessage:
                    ReceiveReplicationRequest(rm);
                    messagehandled = true;
                    break;
                case MessageKind.ClientAuthenticationMessage:
                    // The authentication task's continuation sends the reply, or logs the failure
                    // when the task faulted.
                    Authentication.ReceiveMessage(rm)
                        .ContinueWith(SendAuthenticationResponse);
                    messagehandled = true;
                    break;
                case MessageKind.ClientStatus:
                    ReceiveFunctionalRequest(rm, ticket, SessionManager.ReceiveMessage);
                    messagehandled = true;
                    break;
                case MessageKind.ControlInterface:
                    ReceiveFunctionalRequest(rm, ticket, Control.ReceiveMessage);
                    messagehandled = true;
                    break;
                case MessageKind.MANIFEST:
                    ReceiveFunctionalRequestAsync(rm, ticket, ManifestManager.ReceiveMessage);
                    messagehandled = true;
                    break;
                case MessageKind.RETAIN:
                    ReceiveFunctionalRequestAsync(rm, ticket, RetentionManager.ReceiveMessage);
                    messagehandled = true;
                    break;
                default:
                    Warning(true, $"M5235-09: CUBE consensus node request message kind {rm.Type.Kind} from {rm.Sender.ToPrintableString()} was not processed.");
                    SendFailureReport(rm, new NotSupportedException($"M5235-09: CUBE consensus node request {rm.Type.Kind} was not supported."));
                    break;
            }

            return messagehandled;
        }
        /// <summary>
        /// A faulted authentication task is only logged, with no failure report, so the client gets
        /// no reply. Otherwise the resulting relay message goes out through SendToNetwork.
        /// </summary>
        private void    SendAuthenticationResponse(Task<RelayMessage> task)
        {
            var ex = task.Exception;
            if( ex!= null)
            {
                Warning(true, $"E5235-10: CUBE client authentication error:", ex);
                return;
            }
            SendToNetwork(task.Result);
        }

        /// <summary>
        /// A response registered through SendToNetwork with a handler is answered by that handler,
        /// and whatever it returns is sent. Unmatched responses are handled by type: network status
        /// feeds the resolver, service status goes to the sending node's guard, and transmission
        /// status marks that node failed.
        /// </summary>
        private bool                                                                ReceiveResponse(TransactContext context)
            {
            var messagehandled              = false;
            var message                     = context.Input;
            var pendingrequest              = Requests.TryGetPendingRequest(message);
            if (pendingrequest != null)
                {
                context.Send(pendingrequest.Handler(message));
                messagehandled = true;
                }
            else
                switch (message)
                    {
                    // The schedule is re-assessed after every network status response, whether or
                    // not it contained a resolver element.
                    case NetworkStatusMessage msg           : messagehandled = OnNetworkStatusResponse(msg);
                                                              AssessmentSchedule();
                                                              break;
                    // Service status responses count as handled only when the transaction resolved
                    // a sending node; otherwise Transact warns.
                    case ServiceStatusMessage msg           : if(context.Node!= null)
                                                              {
                                                                context.Node.ReceiveServiceStatusResponse(msg);
                                                                AssessmentSchedule();
                                                                messagehandled = true;
                                                              }
                                                              break;
                    // The node is reported unreachable, but messagehandled stays false, so
                    // Transact also logs a warning for this response.
                    case TransmissionStatusMessage msg      : context.Node?.ReportFailed(new UnreachableException(msg.ReasonText ?? "E5235-09: transmission error."));
                                                              break;
                    default                                 : Warning(true, $"W4768-04: CUBE response [{message}] was not matched to a request.");
                                                              break;
                    }
            return messagehandled;
            }
        /// <summary>
        /// Starts the work of each setup state when it is entered. The manifest and connect steps
        /// are async and the database step is queued, so each finishes by queuing the event that
        /// moves to the next state.
        /// </summary>
        protected override void                                                       OnEnterState(StateBase snew)
            {
            base.OnEnterState(snew);
            switch (snew)
                {
                case SetupManifest _            : AcquireContingentManifest();
                                                  break;
                case SetupDatabase _            : QueueEvent(new DatabaseSetupEvent());
                                                  break;
                // Ticks are enabled before connecting, so periodic work and failure retries run
                // from here until a final state.
                case SetupContingentConnect _   : AdapterTickControl(true);
                                                  AdapterConnect();
                                                  break;
                case SetupContingentLookup _    : SendServiceLookupRequest();
                                                  break;
                // Publishes the service, not a revoke; ProcessServicePublishResult moves to
                // injection once the resolver reports success.
                case SetupPublish _             : SendServicePublishRequest(false);
                                                  break;
                case SetupConnect _             :
                case Injection _                : break;
                case Ready _                    : Log.Create(LogSeverity.success).WithHeader("[{0,-30}] M4745-11: CUBE node {1} [{2}] is ready with {3} nodes.", this, Address, InstanceSubject, Contingent.NumberOfConsensusNodes).Submit();
                                                  break;
                case Failed _                   : Trace(true, LogSeverity.error, $"E5249-08: CUBE node entered FAILED state.");
                                                  break;
                // For any state not listed, the current State is checked, and the tick
                // subscription is dropped once the node reaches a final state.
                default                         : if (State is Final)
                                                      AdapterTickControl(false);
                                                  break;
                }
        }
        /// <summary>
        /// When publishing ends in Injection, another lookup is sent, so endpoints can be re-read
        /// after this node's own publication.
        /// </summary>
        protected override void                                                       OnExitState(StateBase sold)
            {
            base.OnExitState(sold);
            switch (sold)
                {
                case SetupPublish _ when State is Injection     : SendServiceLookupRequest();
                                                                  break;
                }
        }
        /// <summary>
        /// Runs after loading: binds this node to the adapter and then enters
        /// SetupContingentConnect, which connects to the manifest endpoints.
        /// </summary>
        protected override void                                                       OnLoadingCompleted()
            {
            Adapter.Bind(this, BindAction.Bind);
            SetState(new SetupContingentConnect());
            }
        private void                                                                  OnAdapterTick(object sender, EventArgs e)
            => QueueEvent(new TickEvent());
        /// <summary>
        /// A start is accepted only from Initial; a second Start, or one after setup began, is
        /// reported as unhandled.
        /// </summary>
        private void                                                                  ProcessStart(StartEvent e)
            {
            if (State is Initial)
                SetState(new SetupManifest());
            else
                ReportUnhandledEvent(e);
            }
        /// <summary>
        /// Stop works from any state, and a repeated Stop while already Stopped is ignored.
        /// </summary>
        private void                                                                  ProcessStop(StopEvent e)
            {
            if (State is not Stopped)
                SetState(new Stopped());
            }
        /// <summary>
        /// The manifest is accepted only while waiting for it; a late manifest event is reported
        /// and leaves the installed one in place.
        /// </summary>
        private void                                                                  ProcessManifest(ManifestEvent e)
            {
            if (State is SetupManifest)
                {
                _manifest = e.Manifest;
                Trace(true, $"M5218-05: CUBE consensus node {NetworkName} contingent '{Manifest.ContingentName}' manifest installed:", Manifest.ToDebugString());
                SetState(new SetupDatabase());
                }
            else
                ReportUnhandledEvent(e);
            }
        /// <summary>
        /// Order matters: DatabaseOpen sets the accessor that DatabaseSetup uses, and DatabaseSetup
        /// assigns Address before the node registers. Any exception stops the sequence and becomes
        /// an ErrorEvent, which moves the node to Failed.
        /// </summary>
        private void                                                                  ProcessDatabaseSetup(DatabaseSetupEvent e)
            {
            try { DatabaseOpen(); DatabaseSetup(); ComponentRegistry.Instance.Register(this); QueueEvent(new DatabaseConnectedEvent()); }
            catch(Exception x) { QueueEvent(new ErrorEvent(x)); }
            }
        /// <summary>
        /// Moving to Loading hands control to the base class, which calls OnLoadingCompleted when
        /// it is done.
        /// </summary>
        private void                                                                  ProcessDatabaseConnected(DatabaseConnectedEvent e)
            {
            try { if (State is SetupDatabase) SetState(new Loading()); else ReportUnhandledEvent(e); }
            catch(Exception x) { QueueEvent(new ErrorEvent(x)); }
            }
        private void                                                                  ProcessContingentConnected(ContingentConnectedEvent e)
            {
            if (State is SetupContingentConnect)
                SetState(new SetupContingentLookup());
            else
                ReportUnhandledEvent(e);
            }
        /// <summary>
        /// Binds each returned endpoint on the adapter and registers it with the guard of the node
        /// at that address, if GetNodeGuard returns one. The first result moves the lookup state to
        /// publishing. Later periodic results only refresh endpoints, and any exception makes the
        /// node fail.
        /// </summary>
        private void                                                                  ProcessServiceLookupResult(ServiceLookupResultEvent e)
            {
            try
                {
                foreach (ServiceEndpointDescriptor sed in e.Endpoints)
                    {
                    Adapter.Bind(sed, BindAction.Bind);
                    NetworkAddress sa = sed.ServiceAddress;
                    var cnm = GetNodeGuard(sa, GuardDisposition.ServiceDirectory);
                    cnm?.RegisterEndpoint(sed);

                    }
                AssessContingentStatus();
                if (State is SetupContingentLookup)
                    SetState(new SetupPublish());

                }
            catch (Exception x) { QueueEvent(new ErrorEvent(x)); }
            }
        /// <summary>
        /// An unsuccessful first lookup still moves on to publishing; in other states it is only
        /// reported.
        /// </summary>
        private void                                                                  ProcessServiceLookupUnsuccessful(ServiceLookupUnsuccessfulEvent e)
            {
            if (State is SetupContingentLookup)
                SetState(new SetupPublish());
            else
                ReportUnhandledEvent(e);
            }
        /// <summary>
        /// Handles both publish and revoke replies. Success in SetupPublish starts injection. A
        /// failed or exception-based result leaves the node in SetupPublish. During Shutdown, any
        /// result finishes the base shutdown work.
        /// </summary>
        private void                                                                  ProcessServicePublishResult(ServicePublishResultEvent e)
            {
            IsServicePublished = e.Successful;
            AssessContingentStatus();
            if ((State is SetupPublish) && IsServicePublished)
                StartInjection();
            if (State is Shutdown)
                base.ShutdownWork();
            }
        /// <summary>
        /// In Failed, the first tick more than 30 seconds after the failure returns to the state
        /// held when the error occurred. For example, a node that failed during SetupDatabase at
        /// time t enters SetupDatabase again, and runs its step again, on the first tick after t+30
        /// s. Outside Failed and the connect step, each tick may refresh the service lookup, runs
        /// pending tasks, and re-assesses the schedule when any node has timed out.
        /// </summary>
        private void                                                                  ProcessTick(TickEvent e)
            {
            if (State is Failed f)
                {
                if (f.TimeEntered.AddSeconds(30) < DateTime.UtcNow)
                    {
                    Trace(true, LogSeverity.indication, $"M5249-08: retry after FAILED state ...");
                    SetState(f.Previous);
                    }
                }
            else
            if (State is not SetupContingentConnect)
                {
                TriggerServiceLookup(false);
                PerformTasks();
                if (Contingent.Nodes.Any(g=>g.IsTimedOut))
                    AssessmentSchedule();
                }
            }
        /// <summary>
        /// Without force, a lookup is sent only when the last result is newer than the last request
        /// and older than ServiceRefreshInterval. For example, a request at t=0 and a result at t=2
        /// block lookups until the first tick after t=62. While a request is still unanswered, the
        /// pending time is the later one and nothing is sent.
        /// </summary>
        private void                                                                  TriggerServiceLookup(bool force)
            {
            if
                (
                force
                ||
                (ServiceLookupRequestPending < ServiceLookupResultReceived
                &&
                ServiceLookupResultReceived.AddSeconds(ServiceRefreshInterval) < DateTime.UtcNow)
                )
                SendServiceLookupRequest();
            }
        /// <summary>
        /// Only the first error is recorded; errors that arrive while already Failed are dropped,
        /// and Failed keeps the state to return to.
        /// </summary>
        private void                                                                  ProcessError(ErrorEvent e)
            {
            if (State is not Failed)
                {
                Warning(true, $"W4057-04: consensus node failed [{e.Error.GetType().Name}]: {e.Error.Message}", e.Error);
                SetState(new Failed(State, e.Error));
                }
            }

        /// <summary>
        /// Opens the supervisor accessor from the connection string and gives it this node's tag;
        /// every later database use depends on it.
        /// </summary>
        private void                                                    DatabaseOpen()
            {
            var db                      = _databaseaccessor
                                        = BRIVOTECDatabaseFactory.CreateDatabase(ConnectionString, SupervisorTicket);
            db.Tag                      = Tag;
            }
        /// <summary>
        /// Loads the instance public key, encodes it as a subject public key, and computes the
        /// network address from the network name and key. The node row is opened with these values
        /// and its identifier is kept. Address is assigned before SetupStorage, because the call
        /// contexts and lazy services created from here on read it.
        /// </summary>
        private void                                                    DatabaseSetup()
            {
            var instancepublickeyinfo   = NetworkSecurity.LoadPublicKey(InstanceKeyPair);
            var instancepublickey       = NetworkSecurity.Encode(instancepublickeyinfo, SecurityFormat.SubjectPublicKey);
            var networkaddress          = NetworkAddressManager.ComputeAddress(NetworkName, instancepublickeyinfo);

            DatabaseNodeID              = Database.OpenNode(networkaddress, NetworkName, instancepublickeyinfo.KeyIdentifier, instancepublickey, ContingentName);
            _address                    = networkaddress;
            Trace(true,LogSeverity.information, $"M5249-05: CUBE consensus node using address {_address} ({_address.ToDisplayString()}).");
            SetupStorage();

            Trace(ShowSetup, $"M4056-13: CUBE consensus node database-id {DatabaseNodeID}.");
            
            }

        /// <summary>
        /// Installs the node certificate with the application credential, makes sure a storage key
        /// exists, and then sets the repository owner from the certificate status. An existing key
        /// is left unchanged, so only the first setup assigns a random one.
        /// </summary>
        private void SetupStorage()
        {
            var fcc = CreateCallContext();

            var certstatus = DRATAVELNodeInstaller.CertificateInstall(fcc, ApplicationSecurity);
            Trace(true, $"M5240-05: using certificate {certstatus.CertificateID} {certstatus.KeyIdentifier}.");

            var r = Database.Status(new StatusRequest());
            // A missing StorageStatus item and a status without a key both lead to the key
            // assignment below.
            var storagestatus = r.Items.OfType<StorageStatus>().FirstOrDefault();
            // if the storage key is not available on installation, initialize it with a randomly generated key
            if(storagestatus?.StorageKey == null )
            {
                Trace(true, $"M4781-11: CUBE node {Address} initialize storage ...");
                var storagekey					= ConsensusKeyFactory.CreateRandom();
                Database.ConfigurationControl(new ConfigurationRequest()
                {
                    Action                  = ConfigurationAction.StorageKeyAssign,
                    Argument2Key            = storagekey.Bytes,

                });
            }

            DRATAVELNodeInstaller.RepositoryOwnerSet(fcc, certstatus);
        }
        /// <summary>
        /// Connects to every endpoint listed in the manifest and waits on the adapter with argument
        /// 10 before reporting the contingent connected. Because the method is async void, every
        /// exception must be caught here and turned into an ErrorEvent, or the state machine would
        /// never hear of it.
        /// </summary>
        private async           void                                  AdapterConnect()
            {
            try
                {
                foreach (string ce in Manifest.EndPoints)
                    Adapter.Bind(ce, BindAction.Connect);

                await Adapter.WaitForConnections(10);

                QueueEvent(new ContingentConnectedEvent());
                }
            catch (Exception x) { QueueEvent(new ErrorEvent(x)); }
            }
        /// <summary>
        /// The request is stamped before ServiceLookupRequestPending reads its timestamp;
        /// SendToNetwork only fills in a timestamp that is still default. This keeps the comparison
        /// in TriggerServiceLookup meaningful.
        /// </summary>
        private void                                                  SendServiceLookupRequest()
            {
            var sre = NetworkMessageFactory.CreateServiceLookup(ContingentName, 1);
            var request = NetworkMessageFactory.CreateNetworkStatusRequest(this, Adapter.LocalAddress)
                .WithTimestamp()
                .WithContent(sre);

            ServiceLookupRequestPending = request.Timestamp;
            Trace(ShowResolver, $"M4058-10: <---- resolver lookup request:", sre.ToDebugString());
            SendToNetwork(request);
            }
        /// <summary>
        /// Records the response's timestamp as the latest result and always returns true. Any
        /// status other than Successful, including unavailable bindings, is treated as an
        /// unsuccessful lookup.
        /// </summary>
        private bool                                                  ReceiveServiceLookupResponse(ServiceResolverElement sre, NetworkStatusMessage message)
            {
            Trace(ShowResolver, $"M4058-10: ----> resolver lookup response [{sre.StatusCode}]:", sre.ToDebugString());
            ServiceLookupResultReceived = message.Timestamp;
            switch (sre.StatusCode)
                {
                case ServiceResolverStatusCode.Successful           : QueueEvent(new ServiceLookupResultEvent(sre.Endpoints));
                                                                      break;
                case ServiceResolverStatusCode.BindingsUnavailable  :
                default                                             : QueueEvent(new ServiceLookupUnsuccessfulEvent());
                                                                      break;
                }
            return true;
            }
        /// <summary>
        /// Sends a publication, or a revoke when revoke is true. If building or sending fails, a
        /// failed result event is queued in its place, so the setup and shutdown paths still get an
        /// answer.
        /// </summary>
        private void                                                  SendServicePublishRequest(bool revoke)
            {
            try
                {
                var sre         = NetworkMessageFactory.CreateServicePublication(Adapter, this, ContingentName, revoke);
                var request     = NetworkMessageFactory.CreateNetworkStatusRequest(this, Adapter.LocalAddress)
                    .WithContent(sre);
                Trace(ShowResolver, $"M5209-01: <---- publish request:", sre.ToDebugString());
                SendToNetwork(request);
                }
            catch(Exception x)
                {
                Warning(true, $"W4058-03: service publish request failed: {x.Message}", x);
                QueueEvent(new ServicePublishResultEvent(x));
                }
            }
        /// <summary>
        /// Publication and revoke responses both go through here; the result event decides success
        /// from the element's status code.
        /// </summary>
        private bool                                                  ReceiveServicePublishResponse(ServiceResolverElement sre)
            {
            Trace(ShowResolver, $"M5209-01: ----> publish response:", sre.ToDebugString());
            QueueEvent(new ServicePublishResultEvent(sre));
            return true;
            }
        /// <summary>
        /// Only the first resolver element in the status message is examined. A message without one
        /// returns false, and so does an unknown action.
        /// </summary>
        private bool                                                  OnNetworkStatusResponse(NetworkStatusMessage networkstatus)
            {
            var messageok       = false;
            if (networkstatus.Contents.OfType<ServiceResolverElement>().FirstOrDefault() is {} sre)
                switch(sre.Action)
                    {
                    case ServiceResolverAction.Lookup           : messageok = ReceiveServiceLookupResponse(sre, networkstatus);
                                                                  break;
                    case ServiceResolverAction.Publication          :
                    case ServiceResolverAction.Revoke           : messageok = ReceiveServicePublishResponse(sre);
                                                                  break;
                    default                                     : Warning(Verbose, $"W5203-15: service resolve action {sre.Action} was not used.");
                                                                  break;
                    }
            return messageok;
            }
        private async           void                             AcquireContingentManifest()
            {
            try
                {
                var m = await ContingentManifestCache.Instance.LookupContingent(ContingentName);
                QueueEvent(new ManifestEvent(m));
                }
            catch (Exception x) { QueueEvent(new ErrorEvent(x)); }
            }
        private void                                                 AssessContingentStatus()
            {
            Trace(ShowContingent, $"M4058-02: service{(IsServicePublished?"":" not")} published, currently observing {Contingent.Nodes.Count()} node(s).", Contingent.ToDebugString(RT));
            }

        /// <summary>
        /// Answers a quota inquiry with one message back to the sender, swapping sender and
        /// recipient and echoing the request time. It makes a single promise naming this node's
        /// address as provider. As an iterator, it runs only when Transact enumerates it.
        /// </summary>
        IEnumerable<Message>                                         OnQuotaInquiry(QuotaControlMessage request)
            {
            var response            = new QuotaControlMessage
                {
                RequestTimestamp    = request.Timestamp,
                Recipient           = request.Sender,
                Sender              = request.Recipient,
                Promises            = new QuotaPromise[]{
                                        new QuotaPromise()
                                        {
                                            Provider = new ServiceEndpointDescriptor()
                                            {
                                                ServiceAddress = Address,
                                            }
                                        }
                                    }.ToList(),
                };
            Trace(true, $"R4781-05: CUBE node QUOTA inquiry:", request.ToDebugString(), response.ToDebugString());
            yield return response;
            }
        /// <summary>
        /// An async handler for a relayed request; it gets a call context bound to the caller's
        /// ticket.
        /// </summary>
        public delegate Task           MessageHandler(IFunctionCallContext fcc, RelayMessage m);
        /// <summary>
        /// Builds the ticket and call context on the processing thread and then awaits the handler.
        /// As an async void method, it turns any exception, including one from ticket creation,
        /// into a failure report to the requester.
        /// </summary>
        private                  async void              ReceiveFunctionalRequestAsync(RelayMessage request, IContingentAccessTicket ticket, MessageHandler handler)
        {
            EnsureIsProcessing();
            try
            {
                var authorizationticket = CreateAuthorizationTicket(ticket);
                var fcc = CreateCallContext(authorizationticket);
                await handler.Invoke(fcc,request);
            }
            // failure to respond or submit a failure message may result in timeout and unnecessary re-try
            catch (Exception x)
            {
                SendFailureReport(request, x);
            }
        }
        /// <summary>
        /// Reports a function failure for the given request, with the exception summary as the
        /// reason text.
        /// </summary>
        private void SendFailureReport(Message request, Exception ex)
        {
            SendToNetwork(MessageFactory.CreateFailureReport(
                this, request,
                FailureReasonCode.FunctionFailure,
                ex.ToSummaryString()));
        }

        /// <summary>
        /// Creates the context on the processing thread and runs the handler on a thread pool task,
        /// which sends its replies itself. The empty return is ignored by ReceiveRelayRequest.
        /// Exceptions from ticket or context creation are not caught here; they propagate out of
        /// Transact.
        /// </summary>
        private IEnumerable<Message>    ReceiveFunctionalRequest(RelayMessage request, IContingentAccessTicket ticket, Func<IFunctionCallContext, RelayMessage, IEnumerable<Message>> handler)
            {
            EnsureIsProcessing();
            var authorizationticket = CreateAuthorizationTicket(ticket);
            var fcc = CreateCallContext(authorizationticket);

            Task.Factory.StartNew(()=>FunctionHandlerInvoke(fcc, request, handler));
            return Enumerable.Empty<Message>();
            }

        /// <summary>
        /// Must run off the processing thread. ToList collects every reply before any is sent, so a
        /// handler that throws partway through sends nothing but a failure report.
        /// </summary>
        private void FunctionHandlerInvoke(IFunctionCallContext fcc, RelayMessage request, Func<IFunctionCallContext, RelayMessage, IEnumerable<Message>> handler)
            {
            EnsureNotProcessing();
            try
                {
                foreach (var message in handler.Invoke(fcc, request).ToList())
                    SendToNetwork(message);
                }
            catch (Exception x)
                {
                Warning(true, $"E5235-15: CUBE consensus function message {request.Type.Kind} error:", x);
                SendFailureReport(request, x);
                }
            }

        /// <summary>
        /// Because this is an iterator, EnsureNotProcessing and the storage call run only when
        /// FunctionHandlerInvoke enumerates it on the worker thread. The single message produced is
        /// whatever Storage.ProcessRequest returns.
        /// </summary>
        IEnumerable<Message>    ReceiveStorageRequest(IFunctionCallContext fcc, RelayMessage request)
            {
            EnsureNotProcessing();
            var failure = Storage.ProcessRequest(fcc, request);
            yield return failure;
            }
        protected override IReplicationContext CreateReplicationContext(IDistributedState ds)
            => new ConsensusReplicationContext(this, ds);
        /// <summary>
        /// Replication runs on a background task, and its replies are sent as they are produced.
        /// Unlike functional requests, errors are only logged and no failure report goes back.
        /// </summary>
        IEnumerable<Message> ReceiveReplicationRequest(RelayMessage relay)
           {
            Task.Factory.StartNew(()=>
                {
                try
                    {
                    foreach (var m in Replication.ReceiveMessage(relay))
                        SendToNetwork(m);
                    }
                catch (Exception x)
                    {
                    Warning(true, $"W5237-08: replication request processing error, ignored:", x);
                    }
                });
            
            return Enumerable.Empty<Message>();
            }

        /// <summary>
        /// A message without an access token yields a null ticket. A token that Authentication does
        /// not recognise throws instead of falling back.
        /// </summary>
        protected override IContingentAccessTicket GetMessageTicket(Message message)
            {
                IContingentAccessTicket ticket = null;
                var token = TryGetAccessToken(message);
                if (token != null)
                {
                    var accesstoken = token;
                    IContingentAccessTicket ct = Authentication.LookupTicket(accesstoken);
                    if (ct != null)
                    {
                        Trace(ShowAccessControl, LogSeverity.debug, $"R4767-03: CUBE contingent TICKET acquired for {ct.UserName} via token:", ct.ToDebugString());
                        ticket = ct;
                    }
                    else throw new ApplicationException($"E4767-04: CUBE token not accepted.");
                }
                return ticket;
            }
        /// <summary>
        /// Relay messages carry the token in their setup and contingent messages carry it directly;
        /// all other messages, or missing tokens, give null.
        /// </summary>
        private byte[] TryGetAccessToken(Message message)
            => message switch
            {
                RelayMessage relay              when relay.Setup?.AccessToken is { } relaytoken          => relaytoken,
                ContingentMessage contingent    when contingent.AccessToken is { } contingenttoken      => contingenttoken,
                _                               => null,
            };


        public override void RegisterTicket(IContingentAccessTicket ticket)
            {
            ContingentTicketMapper.ApplyContingentAccessTicket(Database, ticket);
            }

        /// <summary>
        /// Fills in this node as sender and a unique timestamp only where they are missing, so
        /// values set by the caller are kept. When a handler is given, the request is registered
        /// first, so ReceiveResponse can match the reply. OnBeforeSend runs before the adapter
        /// dispatches.
        /// </summary>
        public override void SendToNetwork(Message message, ResponseHandler responsehandler = null)
            {
            // IConsensusHost does not provide any method to determine the address of
            // the current consensus host. The extension methods to Message require this value to
            // determine their operation.
            message.Sender = message.Sender ?? Address;
            
            message.Timestamp = default == message.Timestamp ? UniqueTimeSource.GetUniqueTime() : message.Timestamp;

            if (responsehandler != null)
                Requests.RegisterRequest(message, responsehandler);

            OnBeforeSend(message);

            // Dispatch the actual message to the adapter, which directs it to the target
            Adapter.Dispatch(message);
            }
        /// <summary>
        /// Dispatches without defaults, registration or OnBeforeSend; the message must already
        /// carry its sender and timestamp.
        /// </summary>
        internal void                                   SendResponse(Message message)
            {
            Adapter.Dispatch(message);
            }

        /// <summary>
        /// Subscribes or unsubscribes at most once, whatever the number of calls; a call asking for
        /// the current setting does nothing.
        /// </summary>
        private void AdapterTickControl(bool enable)
            {
            if (enable && !_ticksubsribed)
                {
                Adapter.Tick += OnAdapterTick;
                _ticksubsribed = true;
                }
            else
            if (!enable && _ticksubsribed)
                {
                Adapter.Tick -= OnAdapterTick;
                _ticksubsribed = false;
                }
            }
        // A request to logoff and cease operation was sent to all other nodes in the contingent.
        // Send the service endpoint resolver a publish/revoke message and continue normal operation
        // until the response is received.
        protected override void                                 ShutdownWork()
            {
            // Completes in ProcessServicePublishResult: while the state is Shutdown, any publish
            // result calls the base ShutdownWork.
            SendServicePublishRequest(true);
            }

        private class SetupContingentConnect                : Setup
            {}
        private class SetupContingentLookup                 : Setup
            {}
        private class SetupPublish                          : Setup
            {}
        private class SetupDatabase                         : Setup
            {}
        private class SetupConnect                          : Setup
            { }
        private class SetupManifest                         : Setup
            {}
        private class ManifestEvent                         : EventBase
            {
            public IContingentManifest Manifest             { get; }
            public ManifestEvent(IContingentManifest manifest)
                {
                Manifest = manifest;
                }
            }
        /// <summary>
        /// Records the state that was active when the error occurred and the UTC time of failure,
        /// so ProcessTick can return to that state after 30 seconds.
        /// </summary>
        private class Failed                                : StateBase
            {
            public Exception            Error               { get; }
            public StateBase            Previous            { get; }
            public DateTime             TimeEntered         { get; }
            public Failed(StateBase state, Exception error)
                {
                Error = error;
                Previous = state;
                TimeEntered = DateTime.UtcNow;
                }
            }
        private class DatabaseSetupEvent                    : EventBase
            {}
        private class DatabaseConnectedEvent                : EventBase
            { }
        private class ContingentConnectedEvent              : EventBase
            { }
        private class ServiceLookupResultEvent              : EventBase
            {
            public List<ServiceEndpointDescriptor>          Endpoints       { get; }
            public ServiceLookupResultEvent(List<ServiceEndpointDescriptor> endpoints)
                {
                Endpoints                                   = endpoints;
                }
            }
        private class ServiceLookupUnsuccessfulEvent        : EventBase
            {}
        /// <summary>
        /// Built from a resolver element, success means the status code is Successful. Built from
        /// an exception, SRE is null and Successful stays false.
        /// </summary>
        private class ServicePublishResultEvent             : EventBase
            {
            public ServiceResolverElement                   SRE             { get; }
            public bool                                     Successful      { get; }
            public Exception                                Error           { get; }
            public ServicePublishResultEvent(ServiceResolverElement sre)
                {
                SRE                                         = sre;
                Successful                                  = SRE.StatusCode == ServiceResolverStatusCode.Successful;
                }
            public ServicePublishResultEvent(Exception ex)
                {
                Error                                       = ex;
                }
            }
        private class ServiceUnavailableEvent               : EventBase
            {}
        private class TickEvent                             : EventBase
            {}
        }
    }
