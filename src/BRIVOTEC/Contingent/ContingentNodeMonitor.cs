/*
 * Tracks one contingent node, as seen from the local node, as a state machine. The main path runs
 * Initial, Lookup, Connecting, Connected, the injection, meshing, recovery and join pairs, then
 * Operational, with Unreachable and Decommissioned off that path. Public methods take _syncroot,
 * check the current state and call SetState. OnEnterState then sends the request for the state
 * just entered through Node, so entering a wait state is what puts its message on the network.
 * Beside that path it keeps a synchronization state (NotStarted, Pending, Completed) with the
 * highest remote timestamp seen, adapter bindings keyed by adapter address, and sticky flags set
 * by received status messages. Subclasses fix IsLocal and supply the meshing, recovery and join
 * starters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.Stateful;
using BRIVOTEC.Consensus;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Network;
using BRIVOTEC.Consensus.Exceptions;
using System.Threading.Tasks;

namespace BRIVOTEC.Contingent
{
    internal abstract class ContingentNodeMonitor : StatefulObject, IContingentNodeMonitor
    {
        // Construction ...

        public ContingentNodeMonitor(ContingentMonitor monitor, NetworkAddress address, GuardDisposition disposition)
        {
            // Both monitor and address are required; a null for either throws before any field
            // below is set up.
            Monitor = monitor ?? throw new ArgumentNullException();
            Address = address ?? throw new ArgumentNullException();

            InitialDispositon = disposition;

            // Subject is built on first access from the address's network name and public key,
            // then reused.
            _subject = new Lazy<Subject>(ValidateSubject);

            lock (_syncroot)
            {
                // IsLocal is abstract yet read in this base constructor; both subclasses return a
                // constant, so it is valid here. A local monitor starts Completed, so
                // IsSynchronized is true at once. A remote one starts NotStarted, the only state
                // StartSynchronization accepts.
                SetSyncState(IsLocal ? SynchronizationState.Completed : SynchronizationState.NotStarted);
                _certificates = new SortedList<DateTime, CertificateSubjectStatus>();
                _bindings = new Dictionary<NetworkAddress, AdapterData>();
                _servicenames = new HashSet<string>();
                // Creates the first lazy certificate check; its value is computed once and only
                // recomputed after the Lazy is replaced again.
                InvalidateIsCertificateOutstanding();
                SetModified();
            }
        }

        /// <summary>
        /// Guards state transitions and the mutable fields; protected so the subclasses lock the
        /// same object in their own transitions.
        /// </summary>
        protected readonly object _syncroot = new object();

        private readonly Lazy<Subject> _subject;
        private readonly SortedList<DateTime, CertificateSubjectStatus> _certificates;
        private readonly Dictionary<NetworkAddress, AdapterData> _bindings;
        private readonly HashSet<string> _servicenames;

        /// <summary>
        /// Replaced rather than reset on invalidation, so the next read of IsCertificateOutstanding
        /// runs ValidateIsCertificateOutstanding again.
        /// </summary>
        private Lazy<bool> _iscertificateoutstanding;

        /// <summary>
        /// Last status request sent to this node; ClearPending_STATUS nulls it when a reply carries
        /// its timestamp.
        /// </summary>
        private StatusMessage _laststatusrequest;
        private SynchronizationState _syncstate;
        /// <summary>
        /// _ssr holds the received service status response and _ssq the received request; only
        /// whether each is null is used, by WasServiceStatusReceived and WasServiceStatusRequested.
        /// </summary>
        private ServiceStatusMessage _ssr, _ssq;

        // Public interface ...

        public NetworkAddress Address { get; }
        public IEnumerable<AdapterData> Bindings => GetBindings();
        /// <summary>
        /// Looks up in the monitor's store, whereas CS and the WasCert properties below use the
        /// node's store.
        /// </summary>
        public CertificateSubjectStatus CertificateStatus => Monitor.CS.LookupSubjectStatus(Subject);
        protected ICertificateStore CS => Node.CS;
        public ServiceEndpointDescriptor EndPoint { get; private set; }
        public GuardDisposition InitialDispositon { get; }
        public bool IsActive => GetIsActive();
        public bool IsCertificateOutstanding => _iscertificateoutstanding.Value;
        /// <summary>
        /// True only in Connected and the two injection states, so it turns false again once
        /// meshing starts.
        /// </summary>
        public bool IsConnected => State is Connected || State is InjectionWait || State is InjectionReady;
        public bool IsInjectionReady => State is InjectionReady;
        public bool IsStatusPending => GetIsStatusPending();
        public bool IsServiceAssigned => EndPoint != null;
        public bool IsMember => Monitor.GetIsMember(this);
        public bool IsMeshed => State is MeshingWait;
        public bool IsOperational => State is Operational;
        public bool IsSynchronized => SynchronizationState.Completed == Synchronization;
        public bool IsTimedOut => GetIsTimedOut();
        public bool IsUnreachable => State is Unreachable;
        public DateTime LastModified { get; private set; }
        public DateTime LastRTS { get; private set; }
        protected NetworkAddress LocalAddress => Node.Address;
        protected ContingentMonitor Monitor { get; }
        /// <summary>
        /// Falls back to the full address text when the address has no network name.
        /// </summary>
        public string NetworkName => Address.NetworkName ?? Address.ToString();
        internal ConsensusNode Node { get => Monitor.Node; }
        public ContingentNodeState NodeState => GetNodeState();
        public ContingentNodeState NodeStateRemote { get; private set; }
        /// <summary>
        /// State from the loaded setup data, or Initial until LoadMember has run.
        /// </summary>
        public ContingentNodeState NodeStateInitial => SetupData?.State ?? ContingentNodeState.Initial;
        public ContingentGuardState SSV => GetStateSummary();
        protected ContingentMemberSetupData SetupData { get; private set; }
        public Subject Subject => _subject.Value;
        public SynchronizationState Synchronization => _syncstate;
        /// <summary>
        /// Both checks query the node's store; they differ only in argument order, local then
        /// remote here and remote then local in WasCertReceived.
        /// </summary>
        public bool WasCertIssued => CS.Contains(LocalAddress, Address);
        public bool WasCertReceived => CS.Contains(Address, LocalAddress);
        public bool WasServiceStatusReceived => _ssr != null;
        public bool WasServiceStatusRequested => _ssq != null;
        public bool WasMeshingRequestReceived { get; private set; }
        public bool WasMeshingResponseReceived { get; private set; }
        public bool WasRecoveryPerformed { get; private set; }
        public string Tag;

        public abstract bool IsLocal { get; }
        public abstract void StartMeshing();
        public abstract void StartRecovery();
        public abstract void StartJoin();
        public string DebugState => State.ToString();

        // Trace methods ...

        protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(ContingentNodeMonitorStateTraceFlag));
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(ContingentNodeMonitorEventsTraceFlag));
        protected bool ShowWarnings => ClassTrace.IsTraceEnabled(typeof(ContingentNodeMonitorWarningsTraceFlag));

        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            // Gives "CNEL" for a local monitor and "CNER" for a remote one, followed by the local
            // and this node's network names, e.g. CNER(a, b); Trace uses this text as the log
            // header.
            var s = IsLocal ? @"CNE" + @"L" : "CNE" + @"R";
            var ss = "(" + Monitor.LocalAddress.NetworkName + ", " + Address.NetworkName + ")";
            return s + ss;
        }

        private void Trace(bool condition, String message)
        {
            if (condition)
            {
                // The header pads this object's text left-aligned to 30 characters before the
                // message.
                Log.CreateDebug().WithHeader(@"[{0,-30}] {1}", this, message).Submit();
            }
        }

        protected void Assert(bool condition)
        {
        }

        /// <summary>
        /// State may be null, so the warning text uses a null-conditional read of it.
        /// </summary>
        protected void ReportUnhandledCall(string methodname) => Warning(true, "W5233-02: contingent guard method " + methodname + " had no effect in state [" + State?.ToString() + "].");

        // Internal methods ...

        private void InvalidateIsCertificateOutstanding()
        {
            _iscertificateoutstanding = new Lazy<bool>(ValidateIsCertificateOutstanding);
        }

        /// <summary>
        /// Only a remote node can be outstanding. It is when Monitor.CS has no certificate for this
        /// subject under the local certificate's subject and the monitor would accept the local
        /// public key; a local node always yields false.
        /// </summary>
        private bool ValidateIsCertificateOutstanding()
        {
            var b = false;

            if (!IsLocal)
            {
                if (Monitor.CS.LookupCertificate(Subject, Monitor.LocalAddress.Certificate.Subject) == null)
                {
                    b = Monitor.ShouldAcceptPublicKey(Monitor.LocalAddress.PublicKey);
                }
            }

            return b;
        }

        private Subject ValidateSubject()
        {
            return new Subject(Address.NetworkName, Address.PublicKey);
        }

        private void SetSyncState(SynchronizationState snew)
        {
            // Setting the same state again is a no-op, so trace output and LastModified change
            // only on a real change.
            if (_syncstate != snew)
            {
                Trace(ShowState, "M4747-04: sync state [" + _syncstate.ToString() + "] => [" + snew.ToString() + "] ...");
                _syncstate = snew;
                SetModified();
            }
        }

        /// <summary>
        /// The base call runs first; the sends below then key off the state just entered. Every
        /// path into Connecting, including from Unreachable, sends a fresh service status request.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            if (State is Connecting)
            {
                Node.SendServiceStatusRequest(this);
            }
            else if (State is InjectionWait)
            {
                Node.SendInjectionRequest(this);
            }
            else if (State is MeshingWait)
            {
                // Only remote monitors send a meshing request; a local monitor's MeshingWait sends
                // nothing.
                if (!IsLocal) // kludge ...
                {
                    Node.SendMeshingRequest(this);
                }
            }
            else if (State is RecoveryWait)
            {
                Node.SendRecoveryRequest(this);
            }
            else if (State is JoinWait)
            {
                Node.SendJoinRequest(this);
            }

            // Separate from the chain above, so entering Operational always notifies the monitor.
            if (State is Operational)
            {
                TriggerEntryChanged();
            }
        }

        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);

            if (sold is Unreachable)
            {
                Trace(true, LogSeverity.warning, "M5233-11: leaving [" + sold + "] state towards [" + State?.ToString() + "].");
            }
            else if (sold is RecoveryWait)
            {
                // State is already the new state here: recovery counts as performed only when
                // RecoveryWait exits to RecoveryReady. Any other exit, such as to Unreachable,
                // sets the flag false.
                WasRecoveryPerformed = State is RecoveryReady;
            }
        }

        private void TriggerEntryChanged()
        {
            // Runs the monitor callback on a task rather than inline, so it does not run on the
            // thread that holds _syncroot during SetState.
            Task.Factory.StartNew(() => Monitor.OnEntryChanged(this));
        }

        // Public methods ...

        public void LoadMember(ContingentMemberSetupData data)
        {
            lock (_syncroot)
            {
                // Setup data is accepted only once, while still Initial; any later call only logs
                // a warning.
                if (State is Initial)
                {
                    SetupData = data;

                    // A decommissioned entry goes straight to Decommissioned, local or remote.
                    if (SetupData.State == ContingentNodeState.Decommissioned)
                    {
                        SetState(new Decommissioned());
                    }
                    else if (IsLocal)
                    {
                        // A local monitor keeps its setup data but stays Initial; ConnectStart
                        // moves it on.
                        return;
                    }
                    else
                    {
                        // A remote monitor enters Lookup; GetIsTimedOut reports it timed out 5
                        // seconds after entry.
                        SetState(new Lookup());
                    }
                }
                else
                {
                    ReportUnhandledCall("LoadMember");
                }
            }
        }

        public bool RegisterEndpoint(ServiceEndpointDescriptor sep)
        {
            var changed = false;

            lock (_syncroot)
            {
                // Bindings are added or overwritten by adapter address and never removed, so
                // earlier registrations accumulate.
                foreach (var adapter in sep.Bindings)
                {
                    RegisterBinding(adapter);
                }

                EndPoint = sep;

                // Relies on the ordering of ContingentNodeState: only a remote monitor still
                // before Connecting moves forward; a later state is left as it is.
                if (!IsLocal && NodeState < ContingentNodeState.Connecting)
                {
                    SetState(new Connecting());
                }
            }

            return changed;
        }
        public void ConnectStart()
        {
            // Reads and sets State under _syncroot. An Unreachable entry may also restart
            // here.
            lock (_syncroot)
            {
                // A local monitor skips Connecting and its service status exchange; a remote one
                // enters Connecting, whose entry sends the request.
                if (NodeState < ContingentNodeState.Connecting || State is Unreachable)
                {
                    if (IsLocal)
                    {
                        SetState(new Connected());
                    }
                    else
                    {
                        SetState(new Connecting());
                    }
                }
            }
        }

        public void ConnectConclude()
        {
            lock (_syncroot)
            {
                // Only Connecting can be concluded; any other state logs a warning and stays.
                if (State is Connecting)
                {
                    SetState(new Connected());
                }
                else
                {
                    ReportUnhandledCall("ConnectConclude");
                }
            }
        }

        public void ReceiveServiceStatusResponse(ServiceStatusMessage ssr)
        {
            lock (_syncroot)
            {
                // Only records the response; no transition happens here.
                _ssr = ssr;
            }
        }

        public void ReceiveServiceStatusRequest(ServiceStatusMessage ssq)
        {
            lock (_syncroot)
            {
                _ssq = ssq;

                // A request from a node marked Unreachable brings it back to Connecting, which
                // resends the local service status request.
                if (State is Unreachable)
                {
                    SetState(new Connecting());
                }
            }
        }

        public void ReceiveNodeState(ContingentNodeState rs)
        {
            lock (_syncroot)
            {
                // RemoteNodeMonitor.StartRecovery reads this to decide whether recovery must wait
                // for the node.
                NodeStateRemote = rs;
            }
        }

        public bool InjectionRequest()
        {
            lock (_syncroot)
            {
                // Returns true only when the move to InjectionWait happened, whose entry sends the
                // injection request.
                if (State is Connected)
                {
                    SetState(new InjectionWait());
                    return true;
                }
                else
                {
                    ReportUnhandledCall("InjectionRequest");
                    return false;
                }
            }
        }

        public void ReceiveInject()
        {
            lock (_syncroot)
            {
                // Issues a certificate for this node if the store has none, even when the state
                // below does not change.
                if (!WasCertIssued)
                {
                    ContingentCertificateFactory.Issue(Node, Address, CertificateDisposition.Active);
                }

                // Unlike ReceiveCertificate, Connected is not in this list, so a Connected monitor
                // is not moved here.
                if (State is Initial || State is Lookup || State is Connecting)
                {
                    SetState(new InjectionWait());
                }

                // Two steps can happen in one call: from Connecting with a certificate already
                // received, the monitor enters InjectionWait (sending the injection request) and
                // then InjectionReady.
                if (State is InjectionWait && WasCertReceived)
                {
                    SetState(new InjectionReady());
                }
            }
        }

        public void ReceiveCertificate()
        {
            lock (_syncroot)
            {
                // A newly arrived certificate can change the outstanding check, so the cached
                // value is dropped.
                InvalidateIsCertificateOutstanding();

                if (State is Initial || State is Lookup || State is Connecting || State is Connected)
                {
                    SetState(new InjectionWait());
                }

                if (State is InjectionWait && WasCertReceived)
                {
                    SetState(new InjectionReady());
                }
            }
        }

        public void ReceiveMeshing(StatusMessage status)
        {
            lock (_syncroot)
            {
                // These flags are never cleared; a message that is neither request nor response
                // only re-checks the state below.
                if (status.IsRequest)
                {
                    WasMeshingRequestReceived = true;
                }
                else if (status.IsResponse)
                {
                    WasMeshingResponseReceived = true;
                }

                // Only a response moves MeshingWait on; a request alone is just recorded.
                if (State is MeshingWait && WasMeshingResponseReceived)
                {
                    SetState(new MeshingReady());
                }
            }
        }

        public void EndRecovery()
        {
            lock (_syncroot)
            {
                if (State is RecoveryWait)
                {
                    SetState(new RecoveryReady());
                }
            }
        }

        public void ReceiveJoinResponse()
        {
            lock (_syncroot)
            {
                if (State is JoinWait)
                {
                    SetState(new JoinReady());
                }
            }
        }

        public DateTime StartSynchronization(DateTime lastrts)
        {
            lock (_syncroot)
            {
                // Only NotStarted may start, so a local monitor, Completed from construction,
                // always throws here.
                if (SynchronizationState.NotStarted == Synchronization)
                {
                    SetSyncState(SynchronizationState.Pending);
                    LastRTS = lastrts;
                }
                else
                {
                    throw new InvalidOperationException("E3959-07: synchronization was not started in state [" + Synchronization.ToString() + "].");
                }
            }

            // Returns the given lastrts, now stored as LastRTS.
            return LastRTS;
        }

        public void SynchronizationReceived(SynchronizationData sdata)
        {
            lock (_syncroot)
            {
                // Data arriving before StartSynchronization starts synchronization implicitly.
                if (SynchronizationState.NotStarted == Synchronization)
                {
                    SetSyncState(SynchronizationState.Pending);
                }

                if (SynchronizationState.Pending == Synchronization)
                {
                    // LastRTS only moves forward: with LastRTS at t and data stamped t minus one
                    // second, t is kept.
                    if (LastRTS < sdata.LastTimestamp)
                    {
                        LastRTS = sdata.LastTimestamp;
                    }

                    // A null or empty lost-key list completes synchronization; any lost key keeps
                    // it Pending for further data.
                    if ((sdata.LostConsensusKeys?.Length ?? 0) == 0)
                    {
                        SetSyncState(SynchronizationState.Completed);

                        // Completing synchronization during RecoveryWait ends recovery the same
                        // way EndRecovery does.
                        if (State is RecoveryWait)
                        {
                            SetState(new RecoveryReady());
                        }
                    }
                }
                else
                {
                    // Data arriving after completion is ignored with a warning.
                    Warning(true, "W5231-18: @SetLastRTS ignored in state " + Synchronization.ToString() + ".");
                }
            }
        }

        public void ReportFailed(Exception error)
        {
            lock (_syncroot)
            {
                Trace(ShowWarnings, LogSeverity.error, "E5235-60: guard report failed: " + error.Message, error);

                // The first failure is kept: a monitor already Unreachable keeps its error and
                // entry time, so the 20-second timeout counts from the first failure.
                if (!(State is Unreachable))
                {
                    Warning(ShowWarnings, "W5233-10: CUBE contingent-node unreachable: " + error.Message, error);
                    SetState(new Unreachable(error));
                }
            }
        }

        public void SetOperational()
        {
            lock (_syncroot)
            {
                // Only JoinReady may become Operational; other states are left silently.
                if (State is JoinReady)
                {
                    SetState(new Operational());
                }
            }
        }

        public void SetStatusPending(StatusMessage message)
        {
            lock (_syncroot)
            {
                // Overwrites any earlier pending request, so only the latest one can be cleared.
                _laststatusrequest = message;
            }
        }

        public bool ClearPending_STATUS(Message message)
        {
            var changed = false;

            lock (_syncroot)
            {
                var request = _laststatusrequest;

                // Cleared only when the reply's RequestTimestamp equals the pending request's
                // timestamp; returns true only then.
                if (request != null && message.RequestTimestamp == request.Timestamp)
                {
                    _laststatusrequest = null;
                    changed = true;
                }
            }

            return changed;
        }

        // Private methods ...

        private void RegisterBinding(AdapterData binding)
        {
            _bindings[binding.AdapterAddress] = binding;
        }

        private IEnumerable<AdapterData> GetBindings()
        {
            // Locks _syncroot, which is the lock RegisterBinding runs
            // under. The returned list is a copy.
            lock (_syncroot)
            {
                return _bindings.Values.ToList();
            }
        }

        private void SendServiceStatusRequest() // current node only
        {
            var message = new ServiceStatusMessage();
            message.Recipient = this.Address;
            Node.SendToNetwork(message, ReceiveServiceStatusResponse);
        }

        private IEnumerable<BRIVOTEC.Network.Message> ReceiveServiceStatusResponse(BRIVOTEC.Network.Message response) // current node only
        {
            lock (_syncroot)
            {
                if (State is Connecting)
                {
                    SetState(new InjectionWait());

                    if (!WasCertIssued)
                        ContingentCertificateFactory.Issue(Node, Address, CertificateDisposition.Active);

                    SendStatusInject();
                }
            }

            yield break;
        }

        private void SendStatusInject() // current node only
        {
            var message = new StatusMessage();
            message.Recipient = this.Address;
            message.Intent = StatusIntent.Injection;
            // The injection message carries every certificate in the node's store.
            message.Certificates = CS.GetAllCertificates().ToArray();
            Node.SendToNetwork(message, null);
        }

        private bool GetIsTimedOut() // current node only
        {
            lock (_syncroot)
            {
                switch (State)
                {
                    case Lookup l1:
                        {
                            // Lookup times out 5 seconds after entry and Unreachable after 20,
                            // both in UTC. An entry at t is timed out from just after t+5s or
                            // t+20s.
                            return l1.TimeEntered.AddSeconds(5) < DateTime.UtcNow;
                        }
                    case Unreachable u1:
                        {
                            return u1.TimeEntered.AddSeconds(20) < DateTime.UtcNow;
                        }
                    default:
                        {
                            return false;
                        }
                }
            }
        }

        private bool GetIsStatusPending() // current node only
        {
            var bl = false;

            lock (_syncroot)
            {
                bl = _laststatusrequest != null;
            }

            return bl;
        }

        private bool GetIsServiceAssigned() // current node only
        {
            lock (_syncroot)
            {
                return _servicenames.Contains(Monitor.ContingentName);
            }
        }

        private bool GetIsActive() // current node only
        {
            // Every state except Initial and Unreachable counts as active, Decommissioned
            // included.
            return ((!(State is Initial)) && (!(State is Unreachable)));
        }

        private ContingentNodeState GetNodeState()
        {
            ContingentNodeState result;
            // State is read once, so the switch maps a single consistent value.
            StateBase s = State;

            switch (s)
            {
                case Initial init: { result = ContingentNodeState.Initial; break; }
                case Lookup lkup: { result = ContingentNodeState.Lookup; break; }
                case Connecting conn: { result = ContingentNodeState.Connecting; break; }
                case Connected conn: { result = ContingentNodeState.Connected; break; }
                case InjectionWait iwait: { result = ContingentNodeState.InjectionWait; break; }
                case InjectionReady iready: { result = ContingentNodeState.InjectionReady; break; }
                case MeshingWait mwait: { result = ContingentNodeState.MeshingWait; break; }
                case MeshingReady mready: { result = ContingentNodeState.MeshingReady; break; }
                case RecoveryWait rwait: { result = ContingentNodeState.RecoveryWait; break; }
                case RecoveryReady rready: { result = ContingentNodeState.RecoveryReady; break; }
                case JoinWait jwait: { result = ContingentNodeState.JoinWait; break; }
                case JoinReady jready: { result = ContingentNodeState.JoinReady; break; }
                case Operational oprnl: { result = ContingentNodeState.Operational; break; }
                case Unreachable unrch: { result = ContingentNodeState.Unreachable; break; }
                case Decommissioned dsc: { result = ContingentNodeState.Decommissioned; break; }

                // Any other state, or a null State (type patterns never match null), maps to
                // Initial.
                default: { result = ContingentNodeState.Initial; break; }
            }

            return result;
        }

        // Internal types ...

        protected abstract class ContingentNodeStateBase : StateBase
        {
            public DateTime TimeEntered { get; }

            /// <summary>
            /// Every transition creates a new state instance, so TimeEntered is the time that state
            /// was entered.
            /// </summary>
            public ContingentNodeStateBase() => TimeEntered = DateTime.UtcNow;
        }

        private class Commissioned : ContingentNodeStateBase { }
        private class Lookup : ContingentNodeStateBase { }
        private class Connecting : ContingentNodeStateBase { }
        /// <summary>
        /// Protected state classes are the ones the subclasses may construct; private ones are
        /// created only here.
        /// </summary>
        protected class Connected : ContingentNodeStateBase { }
        private class InjectionWait : ContingentNodeStateBase { }
        protected class InjectionReady : ContingentNodeStateBase { }
        protected class MeshingWait : ContingentNodeStateBase { }
        protected class MeshingReady : ContingentNodeStateBase { }
        protected class RecoveryWait : ContingentNodeStateBase { }
        protected class RecoveryReady : ContingentNodeStateBase { }
        protected class JoinWait : ContingentNodeStateBase { }
        protected class JoinReady : ContingentNodeStateBase { }
        private class Operational : ContingentNodeStateBase { }
        /// <summary>
        /// Keeps the failure that caused the move, as passed by ReportFailed.
        /// </summary>
        private class Unreachable : ContingentNodeStateBase { public Exception Error { get; } public Unreachable(Exception error) => Error = error; }
        private class Decommissioned : ContingentNodeStateBase { }

        // Old stuff ...

        private ContingentGuardState GetStateSummary()
        {
            // LS0 is the loaded setup state, LS the current local state and RS the last state the
            // node reported.
            var result = new ContingentGuardState()
            {
                IsLocal = IsLocal,
                IsConnected = IsConnected,
                IsUnreachable = IsUnreachable,
                IsTimedOut = IsTimedOut,
                ServiceStatusReceived = WasServiceStatusReceived,
                ServiceStatusRequested = WasServiceStatusRequested,
                CertificateReceived = WasCertReceived,
                CertificateIssued = WasCertIssued,
                MeshingRequestReceived = WasMeshingRequestReceived,
                MeshingResponseReceived = WasMeshingResponseReceived,
                IsMember = IsMember,
                LS0 = SetupData?.State ?? ContingentNodeState.Initial,
                LS = NodeState,
                RS = NodeStateRemote,
            };

            return result;
        }

        private void SetModified()
        {
            LastModified = UniqueTimeSource.GetUniqueTime();
        }

        private void TryCompleteConnect() // current node only
        {
            if (State is Connecting && WasServiceStatusReceived && WasServiceStatusRequested)
            {
                SetState(new Connected());
            }
        }
    }
}
