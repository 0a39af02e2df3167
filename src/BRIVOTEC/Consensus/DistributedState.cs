using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Data.CongregationStates;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Repository;
using BRIVOTEC.Contingent;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Security;
using DRATAVEL.Data;
using Common;
using Common.Statistics;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace BRIVOTEC.Consensus
{
    /// <summary>
    /// Local representation of the distributed consensus state.
    /// </summary>
    class DistributedState : IDistributedState
    {
        /// <summary>
        /// Examine attachments being propagated.
        /// </summary>
        public static bool ShowCycles = false;

        /// <summary>
        /// Examine the movement between synchronization states.
        /// </summary>
        public static bool ShowState = ClassTrace.IsTraceEnabled(typeof(ConsensusDSTraceFlag));

        /// <summary>
        /// Examine reporting of remote consensus states.
        /// </summary>
        public static bool ShowReports = false;

        public static bool ShowFailures = false;

        /// <summary>
        /// Examine the details of the winning congregation.
        /// </summary>
        public static bool ShowWinnerDetails = false;

        /// <summary>
        /// Examine the winning of a congregation.
        /// </summary>
        public static bool ShowWinner { get => ClassTrace.IsTraceEnabled(typeof(ConsensusWinnerTraceFlag)); }

        /// <summary>
        /// Examine the process of congregation mastering.
        /// </summary>
        public static bool ShowMastering = ClassTrace.IsTraceEnabled(typeof(ConsensusMasteringTraceFlag));

        /// <summary>
        /// Slated attachments for local propagation.
        /// </summary>
        public AttachParameters[] AttachmentsPending { get => ValidateAttachmentsPending(); }

        /// <summary>
        /// Congregation cycle (round) of the local node state (some nodes of the cycle may have different states at any
        /// given point in time).
        /// </summary>
        public ICycle Cycle { get => ValidateCycle(); }

        /// <summary>
        /// Local consensus transaction expiry.
        /// </summary>
        public DateTime Expires { get => _expires; }

        /// <summary>
        /// Indicator that the distributed consensus state expired (it is not removed because in extreme consensus
        /// conditions it may have to participate in consensus after losing focus for some time).
        /// </summary>
        public bool IsExpired { get => Expires < DateTime.UtcNow; }

        /// <summary>
        /// Complete master list journal as tracked locally.
        /// </summary>
        public MasterListJournal Journal { get; }

        /// <summary>
        /// Key of the consensus entry.
        /// </summary>
        public ConsensusKey Key { get; }

        /// <summary>
        /// Last server timestamp of locally present data.
        /// </summary>
        public DateTime LastModifiedLocal { get; private set; }

        /// <summary>
        /// Last server timestamp captured in the master list.
        /// </summary>
        public DateTime LastModifiedMaster { get; private set; }

        /// <summary>
        /// Last attachment-change timestamp (for replication purposes), captured on behalf of the master list.
        /// </summary>
        public DateTime LastModifiedAttachment { get; private set; }

        /// <summary>
        /// Local composite score, or -1 if the local node is not participating in the distributed state.
        /// </summary>
        public double LocalScore { get => GetLocalScore(); }

        /// <summary>
        /// Last known master list for this distributed state.
        /// </summary>
        public MasterList MasterListExisting { get => Journal.LastML; }

        /// <summary>
        /// Master list with artifacts owned by consensus (only available at primary and secondary nodes).
        /// </summary>
        public MasterList MasterList { get => (State as IConsensusStateWithMasterList)?.ML; }

        /// <summary>
        /// Consensus node participating in the distributed state.
        /// </summary>
        public IConsensusNode Node { get; }

        /// <summary>
        /// Number of nodes required for each cycle (default is two).
        /// </summary>
        public int Redundancy { get => 2; }

        /// <summary>
        /// Reports of suspect or failed nodes as per other nodes in the cycle.
        /// </summary>
        public ReportCollection Reports { get; }

        /// <summary>
        /// List of remote routing information for the cycle.
        /// </summary>
        public RoutingRecord[] Routing { get => ValidateRouting(); }

        /// <summary>
        /// Network address of this node.
        /// </summary>
        protected NetworkAddress Self { get => Node.Address; }

        /// <summary>
        /// Consensus state machine state.
        /// </summary>
        public CongregationState State { get; private set; }

        /// <summary>
        /// States of nodes that are participating in the distributed state.
        /// </summary>
        public IEnumerable<IStateOfANode> States { get => _states.Values; }

        /// <summary>
        /// Candidate congregation tokens received from nodes participating in the cycle.
        /// </summary>
        public CongregationToken[] Tokens { get => _tokens.Value; }

        /// <summary>
        /// Other nodes that have requested this node to participate in the consensus round.
        /// </summary>
        public NetworkAddress[] Waiters { get => _waiters.ToArray(); }

        /// <summary>
        /// Default timer interval of a distributed consensus state.
        /// </summary>
        const double DefaultTTL = 2.0;

        /// <summary>
        /// Timer interval of a distributed consensus state initiated locally.
        /// </summary>
        const double InitialTTL = 2.0;

        /// <summary>
        /// Timer interval of a distributed consensus state that is in congregation phase.
        /// </summary>
        const double CongregateTTL = 2.0;

        /// <summary>
        /// Timer interval of a distributed consensus state that claims mastership.
        /// </summary>
        const double MasterTTL = 2.0;

        /// <summary>
        /// Local synchronization-lock of the distributed consensus state.
        /// </summary>
        readonly object _syncroot = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="DistributedState"/> class with the required <paramref name="node"/>,
        /// <paramref name="key"/>, and <paramref name="journal"/> parameters.
        /// </summary>
        public DistributedState(IConsensusNode node, ConsensusKey key, MasterListJournal journal)
        {
            // Key and node are required; the journal is not checked, yet properties such as
            // MasterListExisting read through it.
            Key = key ?? throw new ArgumentNullException();
            Node = node ?? throw new ArgumentNullException();
            Reports = new ReportCollection();
            Journal = journal;
            _waiters = new HashSet<NetworkAddress>();
            _forwardedto = new HashSet<NetworkAddress>();
            _states = new Dictionary<NetworkAddress, IStateOfANode>();
            _attachmentspending = new AttachmentCollection();
            _statuscheck = new HashSet<NetworkAddress>();
            State = new Initial();

            // A new state expires after the default interval unless a later state change extends
            // it.
            UpdateExpiration(DefaultTTL);
        }

        /// <summary>
        /// Constructs the debug representation of the object.
        /// </summary>
        public override string ToString()
        {
            return "DS(" + Self.NetworkName + "," + Key.To7String() + ")";
        }

        /// <summary>
        /// Writes the diagnostic <paramref name="message"/> to the log <paramref name="severity"/>, if the <paramref name="condition"/>
        /// is <see langword="true"/>.
        /// </summary>
        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        /// <summary>
        /// Writes the diagnostic <paramref name="message"/> to the debug-log if the <paramref name="condition"/> is
        /// <see langword="true"/>.
        /// </summary>
        protected void Trace(bool condition, string message)
        {
            if (condition)
            {
                Trace(condition, LogSeverity.debug, message);
            }
        }

        /// <summary>
        /// Writes the diagnostic <paramref name="message"/> always to the debug-log.
        /// </summary>
        protected void Trace(string message)
        {
            Trace(true, message);
        }

        /// <summary>
        /// Writes a summary message to the release-log.
        /// </summary>
        protected void Warning(string message)
        {
            Warning(true, message);
        }

        /// <summary>
        /// Writes the diagnostic <paramref name="message"/> to the warning-log if the <paramref name="condition"/> is
        /// <see langword="true"/>.
        /// </summary>
        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(LogSeverity.warning).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        /// <summary>
        /// Writes a summary view of the distributed state to a string.
        /// </summary>
        public string ToDebugString()
        {
            StringBuilder sb = new StringBuilder();

            foreach (IStateOfANode state in _states.Values.OrderByDescending(e => e.Score))
            {
                sb.AppendLine(string.Format("*) {0,-10} {1} {2,-50} {3,10} {4,10} {5}", state.Address.NetworkName, state.Address, state, state.RoutingVersion, state.Score.ToString("0.000000"), state.Token.MasterListExisting));
            }

            return sb.ToString();
        }

        void InvalidateTokens()
        {
            _tokens = new Lazy<CongregationToken[]>(ValidateTokens);
        }

        CongregationToken[] ValidateTokens()
        {
            return _states.Values.OfType<Available>().Select(e => e.Token).ToArray();
        }

        /// <summary>
        /// Marks the consensus state as acquired.
        /// </summary>
        public void Acquire()
        {
            _wasacquired = true;
        }

        public DateTime GetLastModified(NetworkAddress member)
        {
            DateTime lastm = new DateTime();

            lock (_syncroot)
            {
                // The default DateTime (minimum value) is returned when the member is unknown or
                // not available.
                if (_states.TryGetValue(member, out var sta))
                {
                    if (sta is Available avl)
                    {
                        lastm = avl.Token.LastModified;
                    }
                }
            }

            return lastm;
        }

        /// <summary>
        /// Retrieves the local token.
        /// </summary>
        public CongregationToken GetOwnToken()
        {
            CongregationToken tok = null;

            lock (_syncroot)
            {
                if (_states.TryGetValue(Node.Address, out IStateOfANode sta))
                {
                    CongregationToken ctok = sta.Token;

                    if (ctok != null)
                    {
                        tok = ctok;
                    }
                }
            }

            return tok;
        }

        /// <summary>
        /// Releases the acquired consensus state, if applicable. The consensus method returns messages
        /// that must be sent in order to update remote state.
        /// </summary>
        public List<Message> Release()
        {
            List<Message> inforresult;

            lock (_syncroot)
            {
                // The queue is swapped out under the lock, so messages queued after this point go
                // to the next Release.
                inforresult = _outgoingmessages ?? new List<Message>();
                _outgoingmessages = null;
                _wasacquired = false;
            }

            return inforresult;
        }

        /// <summary>
        /// Processes an insert-request received from another node.
        /// <para>If this node is a member of the cycle, then a congregate message must be sent to all other
        /// members of the cycle, to get the congregation phase underway (unless already congregating).</para>
        /// <para>If this node is not a member of the cycle, then an insert-request must be sent to a member
        /// of the cycle.</para>
        /// <para>If this node is a secondary, then the insert-request must be forwarded to the master of the
        /// cycle.</para>
        /// </summary>
        public void ReceiveInsert(InsertRequest insert)
        {
            NetworkAddress sender = insert.Sender;

            lock (_syncroot)
            {
                CaptureAttachmentToBeIncluded(insert.Attachments);

                bool notlocal = (sender != Node.Address);

                bool ismember = IsContingentMember(sender);

                if (notlocal)
                {
                    // A remote sender is remembered as a waiter to be notified and as already
                    // forwarded to, so the insert is never bounced back to it.
                    _waiters.Add(sender);
                    _forwardedto.Add(sender);

                    if (insert.Routing is { } rtg)
                    {
                        InstallRoute(sender, rtg);
                    }
                }

                // An insert arriving while congregating needs no action, because its attachments
                // were already captured above and travel with the next token.
                if (State is Initial || State is ForwardAndWait)
                {
                    Initiate(ismember);
                }
                else if (State is Congregate)
                {
                    /* potential state change by CaptureAttachmentToBeIncluded */
                }
                else if (State is Master mas)
                {
                    ExtendMasterList(mas, sender);
                }
                else if (State is Secondary sec)
                {
                    // A secondary forwards the insert to the first member of its list, which is
                    // the master.
                    ForwardInsert(sec.ML.Members.First());
                }
                else if (State is Discarded dsc)
                {
                    // A node that lost the round replies with a replica of the known list so the
                    // sender can stop waiting.
                    SendMasterReplica(dsc.ML, insert.Sender);
                }
                else
                {
                    Warning("W3962-03: insert-request had no effect in state [" + State + "].");
                }
            }
        }

        /// <summary>
        /// Processes a congregate message received from another node.
        /// <para>Using the congregate message the congregation token is constructed, a flag can be set
        /// indicating whether the local node is a candidate, with a computed score.</para>
        /// </summary>
        public void ReceiveCongregate(CongregateMessage congregate)
        {
            lock (_syncroot)
            {
                _numberofcongregationmessages++;

                // Each congregate message increments the counter; the 61st one throws, which stops
                // a congregation that keeps bouncing between nodes. The counter is never reset for
                // this state.
                if (60 < _numberofcongregationmessages)
                {
                    Warning("E3945-05: congregation message count limit exceeded:\n" + ToDebugString());

                    throw new Exception("E3945-05: congregation message count limit exceeded.");
                }

                CaptureRemoteState(congregate);

                // Initiate runs first so that a node still in the initial or forward state joins
                // congregation before its token is created.
                Initiate(true);

                if (State is Congregate)
                {
                    // The local token is recreated on every message so it reflects the current
                    // cycle and pending attachments.
                    CreateToken();
                    CheckComplete();

                    // CheckComplete may have switched the state to master; only a
                    // still-congregating node passes the message on in the same direction.
                    if (State is Congregate)
                    {
                        SendMessage(MessageFactory.CreateCongregate(this, congregate.Direction, Cycle));
                    }
                }
            }
        }

        /// <summary>
        /// Proceses a master message received from another node.
        /// <para>If the master message specifies a master address that is the local node, mastering is initiated.</para>
        /// <para>If the master message does not specify a master address, but a secondary address that is the local
        /// node, mastering is acknowledged and the master list is installed.</para>
        /// <para>The master/secondary encoding is a linked list. The number of nodes in the cycle indicates the
        /// number of secondary acknowledgements to wait for.</para>
        /// </summary>
        public void ReceiveMaster(MasterMessage master)
        {
            lock (_syncroot)
            {
                // The list position decides the role: index zero is the master itself, a positive
                // index is a secondary, and -1 means the node is not in the list.
                int ix = master.List.IndexOf(Node.Address);

                if (State is Congregate)
                {
                    if (ix == 0)
                    {
                        Warning(true, "W3962-01: master received unexpectedly.", ObjectDebugFormatter.ToDebugString(master));
                    }
                    else if (0 < ix)
                    {
                        SetState(new Secondary(master));
                    }
                    else
                    {
                        SetState(new Discarded(master));
                    }
                }
                else if (State is ForwardAndWait)
                {
                    // A forwarding node that is not in the list passes a replica to everyone
                    // waiting on it before discarding its own round.
                    if (ix < 0)
                    {
                        foreach (NetworkAddress wtr in _waiters)
                        {
                            SendMasterReplica(master.List, wtr);
                        }

                        SetState(new Discarded(master));
                    }
                    else
                    {
                        Warning($"W3962-02: master received unexpectedly.");
                    }
                }
                else if (State is Secondary sec)
                {
                    // A secondary accepts every later master message and replaces its state, which
                    // also re-runs completion handling.
                    UpdateMasterList(sec, master);
                }
                else
                {
                    Trace(false, $"W3948-04: master message [{master}] was not used in state [{State}].");
                }
            }
        }

        /// <summary>
        /// Processes a report of a node failure received from another node.
        /// </summary>
        public void ReceiveReport(Report report)
        {
            lock (_syncroot)
            {
                Reports.AddReport(report);

                ApplyReports();
            }
        }

        /// <summary>
        /// Ensures the timestamp is the highest.
        /// </summary>
        public void UpdateLastModifiedAttachment(DateTime lastrts)
        {
            lock (_syncroot)
            {
                // The timestamp only moves forward; an older or equal value is ignored.
                if (LastModifiedAttachment < lastrts)
                {
                    LastModifiedAttachment = lastrts;
                }
            }
        }

        /// <summary>
        /// Indicates that the synchronization of the local repository was accomplished by the hosting service.
        /// </summary>
        public void SynchronizeComplete()
        {
            lock (_syncroot)
            {
                // Completing synchronisation is only valid while synchronising; any other state
                // throws.
                if (State is SynchronizeMaster sma)
                {
                    SetState(sma.MasterToBe);
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Checks if the indicated node has not been found to suspect or failed.
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if the node is not failed or suspect, otherwise <see langword="false"/>.
        /// </returns>
        public bool CheckAvailable(NetworkAddress address)
        {
            bool available = true;

            lock (_syncroot)
            {
                if (_states.TryGetValue(address, out IStateOfANode state))
                {
                    // A known node counts as available only with an available state; an unknown
                    // address is assumed available.
                    available = state is Available;
                }
            }

            return available;
        }

        void CaptureAttachmentToBeIncluded(IEnumerable<AttachParameters> attachments)
        {
            _attachmentspending.AddRange(attachments);
        }

        void ClearAttachmentsPending()
        {
            _attachmentspending.Clear();
        }

        AttachParameters[] ValidateAttachmentsPending()
        {
            return _attachmentspending.ToArray();
        }

        static readonly AttachParameters[] NoAttachments = new AttachParameters[0];

        /// <summary>
        /// Collects attachments from all online nodes that maybe added to the now established consensus/master-list.
        /// </summary>
        AttachParameters[] CollectAttachments()
        {
            // Pending attachments come from the local set and from every available node's token; a
            // token without attachments contributes nothing.
            IEnumerable<AttachParameters> fromnodes = States.OfType<Available>().SelectMany(s => s.Token.AttachmentsPending ?? NoAttachments);

            // The union, passed through the attachment collection, removes duplicates reported by
            // several nodes.
            return new AttachmentCollection(AttachmentsPending.Union(fromnodes)).ToArray();
        }

        /// <summary>
        /// Ensures that the remote routing information that is used to route respose messages has
        /// been initialized.
        /// </summary>
        RoutingRecord[] ValidateRouting()
        {
            // Only candidates that have no recorded state yet get routing records, so routing is
            // sent only for nodes not yet heard from.
            return Cycle.Candidates.Where(c => !_states.ContainsKey(c.Address))
                                   .Select(c => new RoutingRecord(c))
                                   .ToArray();
        }

        /// <summary>
        /// Processes a congregation message received from a node to capture the remote node state,
        /// failures reported, and routing information supplied.
        /// </summary>
        /// <param name="congregate">Congregation message received.</param>
        void CaptureRemoteState(CongregateMessage congregate)
        {
            foreach (Report report in congregate.Reports ?? new Report[0])
            {
                CaptureReport(report);
            }

            foreach (RoutingRecord rec in congregate.Routing ?? new RoutingRecord[0])
            {
                InstallRoute(rec.Address, rec.Routing);
            }

            foreach (CongregationToken token in congregate.Tokens ?? new CongregationToken[0])
            {
                CaptureToken(token);
            }

            foreach (NetworkAddress waiter in congregate.Waiters ?? new NetworkAddress[0])
            {
                _waiters.Add(waiter);
            }

            ApplyReports();
        }

        /// <summary>
        /// Captures a congregation token received from another node, using cycle and routing information.
        /// <para>The node state is kept on a per individual address basis and may be over-written for the
        /// same address. The state that is captured supersedes any previously existing state.</para>
        /// </summary>
        /// <param name="token">Congregation token provided by node.</param>
        void CaptureToken(CongregationToken token)
        {
            // A token accepted under another cycle id invalidates the local cycle before it is
            // stored, so the next Cycle read includes that node's members.
            if (token.AcceptedCycle != Cycle.ID)
            {
                InvalidateCycle();
            }

            InstallToken(token);
            InstallRoute(token.Address, token.Routing);
        }

        /// <summary>
        /// Installs the routing information of a remote node, invalidating the cycle if the route changed.
        /// </summary>
        void InstallRoute(NetworkAddress address, RoutingVector routing)
        {
            // Only a changed route invalidates the cycle; an unchanged route keeps the current
            // proposal.
            if (Node.UpdateRemoteRoute(address, routing))
            {
                InvalidateCycle();
            }
        }

        /// <summary>
        /// Installs the received node state.
        /// </summary>
        void InstallToken(CongregationToken token)
        {
            InstallState(new Available(token));
        }

        void InstallState(IStateOfANode snew)
        {
            lock (_syncroot)
            {
                _states.TryGetValue(snew.Address, out var sprv);

                // A later state for the same address always replaces the earlier one, whether
                // available or failed.
                _states[snew.Address] = snew;
            }

            // The cached token array must be rebuilt after any state change; it is outside the
            // lock, so callers rely on the outer lock for consistency.
            InvalidateTokens();
        }

        /// <summary>
        /// Checks whether the congregation has completed (that is, received congregation tokens from all
        /// cycle the nodes).
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if the congregation phase terminated, otherwise <see langword="false"/>.
        /// </returns>
        /// <remarks>
        /// This method is called for outgoing congregate messages. The consensus algorithm starts by
        /// sending a congregate message to all cycle members, indicating the leftmost and rightmost members of the cycle.
        /// One node (the one with the highest score) will initiate the process. The particpating nodes
        /// send incoming congregate messages to the next node in the cycle until the end is reached. The congregates
        /// messages are then forwarded back and capture more data. If one node is found to have an inconsistent
        /// cycle, this is an indication that a node joined or dropped since the cycle began. In this case, the
        /// congregation process will extend over another round.
        /// </remarks>
        bool CheckComplete()
        {
            bool complete = true;

            lock (_syncroot)
            {
                // Completion requires a state, available or failed, for every cycle member; a
                // failed member counts as present here but is excluded from the cycle-group check
                // below.
                if (IsCycleComplete())
                {
                    IEnumerable<IGrouping<CycleIdentifier, Available>> groups = States.OfType<Available>().GroupBy(s => s.AcceptedCycle);

                    // All available nodes must report the same accepted cycle; differing cycles
                    // mean membership changed mid-round, so no winner is chosen yet.
                    if (groups.Count() == 1)
                    {
                        // The local node wins only if, after complete congregation on a single
                        // agreed cycle, it sorts first by score; every other node stays in
                        // congregation until it receives the master message.
                        if (States.OfType<Available>().OrderBy(e => e, new ScoreComparer()).First().Address.Equals(Node.Address))
                        {
                            /* we have complete congregation and our score is the highest */

                            WinCongregation();
                        }
                        else
                        {
                            complete = false;
                        }
                    }
                    else
                    {
                        Trace(ShowCycles, $"M3945-04: multiple cycles ({groups.Count()}) exist:\n- {string.Join("\n- ", groups.Select(e => e.Key))}\n" + ConsensusCycleOperations.ToDebugString(Cycle));
                        /* multiple cycles, noop */

                        complete = false;
                    }
                }
                else
                {
                    Trace(ShowCycles, $"M3946-01: incomplete cycle ({Cycle}):\n" + ConsensusCycleOperations.ToDebugString(Cycle, a => _states.ContainsKey(a), a => _states.TryGetValue(a, out var state) ? state.AcceptedCycle : null));

                    /* incomplete cycle, noop */

                    complete = false;
                }
            }

            return complete;
        }

        /// <summary>
        /// Creates the local token from the existing (potential) congregation and stores it with the
        /// existing states.
        /// </summary>
        void CreateToken()
        {
            CongregationToken token;

            lock (_syncroot)
            {
                Candidate cnd = Cycle.Contains(Node.Address) ? Cycle.GetCandidate(Node.Address, 0) : null;

                if (cnd != null)
                {
                    LastModifiedLocal = Node.Database.ReplicationStatus(Key.Bytes).LastModified;

                    token = new CongregationToken()
                    {
                        Address = Node.Address,
                        AcceptedCycle = Cycle.ID,
                        Score = cnd.Score,
                        Routing = Node.Routing,
                        MasterListExisting = MasterListExisting,
                        AttachmentsPending = AttachmentsPending,
                        TimeCreated = TimestampFactory.GetNextTimestamp(),
                        LastModified = LastModifiedLocal,
                    };

                    InstallToken(token);
                }
            }
        }

        /// <summary>
        /// Determines whether the indicated address is a known contingent member.
        /// </summary>
        bool IsContingentMember(NetworkAddress address)
        {
            return Node.Contingent.GetNodeGuard(address)?.IsMember ?? false;
        }

        /// <summary>
        /// Sets the local state (if priority permits). A state change can cause extended round counts due
        /// to cycle changes (node checked into contingent while state is ongoing).
        /// </summary>
        void SetState(CongregationState snew)
        {
            Trace(ShowState, $"M4754-09: state [{State,-30}] to [{snew}] ...");
            
            State = snew;

            // Entry actions run after State is assigned, so code they call sees the new state.
            if (snew is Congregate)
            {
                OnEnterCongregate();
            }
            else if (snew is ForwardAndWait)
            {
                ForwardInsert();
            }
            else if (snew is SynchronizeMaster)
            {
                Node.SynchronizeBegin(this);
            }
            else if (snew is ConsensusStateCompleted)
            {
                OnEnterCompleted(snew);
            }
        }

        /// <summary>
        /// Executed on entry when the congregate state is entered.
        /// </summary>
        void OnEnterCongregate()
        {
            CreateToken();

            /*
             * A congregate state is initiated when the insertion request is received (singleton). The insertion
             * request could be routed to the next node in the cycle without capturing local state. If the local
             * node was the only thing in the cycle, congregation is sent to the left and right members of the cycle,
             * so the local node will receive its own congregate message.
             */

            if (1 == _states.Count)
            {
                /* this node is the only one available */

                TriggerCongregation();
            }

            UpdateExpiration(CongregateTTL);

            _perfe = new PerformanceEvent("CUBE.Unity.Congregation");
        }

        /// <summary>
        /// Executed on entry when the final state is entered.
        /// </summary>
        void OnEnterCompleted(CongregationState snew)
        {
            _perfe = _perfe ?? new PerformanceEvent("CUBE.Unity.Congregation");

            // Pending attachments are cleared on completion because the new list carries them, and
            // later tokens must not announce them again.
            ClearAttachmentsPending();

            Node.CaptureMasterList(this);

            UpdateExpiration(MasterTTL);

            /*
             * In case the node is a secondary, the local repository may be out-of-date (i.e., either no
             * local records, or records that do not match the master list timestamps). In this case,
             * the local node retrieves all (!) records from the master list (could take a while). Waiting
             * nodes do not receive a notification of the master list until the pull-replication has completed.
             */

            if (snew is Secondary sec)
            {
                LastModifiedMaster = sec.LastModified;

                // A secondary whose local data is older than the master's timestamp pulls
                // replication before it can serve.
                if (LastModifiedLocal < LastModifiedMaster)
                {
                    Node.PullReplication(this);
                }

                _perfe.AddEventKey("CUBE.Unity.Congregation.Secondary");
            }

            /*
             * On completion of transition to the master state (done with synchronization, if necessary),
             * the master sends the master list to all the nodes that are waiting or have been involved
             * in the congregation round.
             */
            else if (snew is Master msr)
            {
                // Only the master notifies everyone; available nodes and waiters are merged into a
                // set so each address gets one message.
                NotifyListeners(msr.ML);

                _perfe.AddEventKey("CUBE.Unity.Congregation.Master");
            }
            else
            {
                _perfe.AddEventKey("CUBE.Unity.Congregation." + snew.GetType().Name);
            }

            // The performance event is closed and dropped on every completion; a later
            // congregation creates a new one.
            _perfe.Dispose();
            _perfe = null;
        }
        
        /// <summary>
        /// Nodes that received an insert-request (and a reply) aggregate a list of nodes that have already
        /// been forwarded to. This method captures a node to be forwarded to (from the repository of all
        /// contingent nodes), and removes this node from subsequent (duplicated) forward-attempts.
        /// </summary>
        void ForwardInsert()
        {
            // At most one candidate is chosen, the highest-scoring one not yet forwarded to; once
            // all candidates are used, nothing is sent.
            foreach (Candidate cnd in Cycle.Candidates.Where(c => !_forwardedto.Contains(c.Address)).OrderByDescending(c => c.Score).Take(1))
            {
                _forwardedto.Add(cnd.Address);

                SendMessage(MessageFactory.CreateInsertRequest(Node, Key, cnd.Address, AttachmentsPending));
            }
        }

        /// <summary>
        /// Sends an insert-request to the indicated destination, and remembers that it has been sent.
        /// </summary>
        void ForwardInsert(NetworkAddress destination)
        {
            _forwardedto.Add(destination);
            
            SendMessage(MessageFactory.CreateInsertRequest(Node, Key, destination, AttachmentsPending));
        }

        /// <summary>
        /// Applies a received consensus report, to capture a suspected or failed node.
        /// </summary>
        void CaptureReport(Report report)
        {
            Reports.AddReport(report);
        }

        /// <summary>
        /// Applies the local set of known failures. The failure state takes precedence over recording the
        /// node as suspected.
        /// </summary>
        void ApplyReports()
        {
            IStateOfANode sta;
            bool alrfailed = false;
            int reaction = 0;

            // A node reported as failed is installed as a failure only once; a node already in
            // failure state does not count as a new reaction.
            foreach (NetworkAddress ra in Reports.Failed)
            {
                alrfailed = false;

                if (_states.TryGetValue(ra, out sta))
                {
                    alrfailed = (sta is Failure);
                }

                if (!alrfailed)
                {
                    Trace(ShowFailures, "##### FAILURE of node " + ra + " ...");

                    InstallState(new Failure(ra));

                    reaction += 1;
                }
            }

            foreach (NetworkAddress rs in Reports.Suspect)
            {
                // A ping goes to each suspect only once for the lifetime of this state, because
                // the set of checked addresses is never cleared.
                if (_statuscheck.Add(rs))
                {
                    SendMessage(new PingRequest() { Sender = Node.Address, Recipient = rs });

                    reaction += 1;
                }
            }

            // Only new failures or new suspects trigger action: a forwarding node tries the next
            // candidate, a congregating node restarts congregation on a fresh cycle.
            if (0 < reaction)
            {
                if (State is ForwardAndWait)
                {
                    ForwardInsert();
                }
                else if (State is Congregate)
                {
                    InvalidateCycle();
                    TriggerCongregation();
                }
            }
        }

        /// <summary>
        /// Invalidates (expires) the local cycle.
        /// </summary>
        void InvalidateCycle()
        {
            _cycle = null;
        }

        /// <summary>
        /// Ensures the consensus cycle has initialized.
        /// </summary>
        ICycle ValidateCycle()
        {
            // The cycle is recomputed lazily after any invalidation, so reading Cycle after a
            // route change, report or foreign cycle id yields a fresh proposal.
            if (_cycle == null)
            {
                CycleParameters param = new CycleParameters();

                param.Redundancy = Redundancy;
                // Nodes without any recorded state are treated as available; only a recorded
                // failure makes CheckAvailable return false.
                param.IsAvailable = CheckAvailable;
                // Members of every cycle accepted by an available node are required, so the
                // proposed cycle cannot silently drop a node that others still count on.
                param.RequiredNodes = States.OfType<Available>().SelectMany(e => e.AcceptedCycle.Members).ToList();

                _cycle = ConsensusCycleOperations.Propose(Node.RT, Key, param);
            }

            return _cycle;
        }

        /// <summary>
        /// Checks whether the congregation has complete. The congregation tokens have been captured from
        /// all nodes that are defined in the cycle.
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if a complete congregation is formed, otherwise <see langword="false"/>.
        /// </returns>
        bool IsCycleComplete()
        {
            // An empty member list counts as complete.
            return !Cycle.Members.Where(m => !_states.ContainsKey(m)).Any();
        }

        /// <summary>
        /// Transitions the local node state from the initial state to either the congregation state
        /// (member node) or to the forward/wait state (non-member state).
        /// <should>
        /// A node joining an already established master list could lead to an endless chase,
        /// in case it becomes a member of the distributed state, waits for the master and upon reception of
        /// the master list initiates a new congregation in which it then acts as a master; such behaviour
        /// may be subject to performance restrictions.
        /// </should>
        /// </summary>
        void Initiate(bool frommember)
        {
            bool ismember = Cycle.Contains(Node.Address);

            if (State is Initial)
            {
                if (ismember)
                {
                    SetState(new Congregate());
                }
                else
                {
                    SetState(new ForwardAndWait());
                }
            }
            else if (State is ForwardAndWait)
            {
                if (ismember)
                {
                    SetState(new Congregate());
                }
                else
                {
                    ForwardInsert();
                }
            }
        }

        /// <summary>
        /// Sends congregation messages to the left and right neighbor in the cycle.
        /// </summary>
        void TriggerCongregation()
        {
            SendMessage(MessageFactory.CreateCongregate(this, CongregationDirection.Left, Cycle));
            SendMessage(MessageFactory.CreateCongregate(this, CongregationDirection.Right, Cycle));
        }

        /// <summary>
        /// Finds the latest master list, constructs the new list, and completes congregation by transitioning to
        /// the master state, and possibly to a synchronization state as a subsequent transition. The node
        /// with the highest score is the first in the cycle.
        /// </summary>
        void WinCongregation()
        {
            Master mast;

            MasterList master;
            bool recreated = false;
            (master, recreated) = CreateMasterList();

            Trace(ShowWinner, recreated ? LogSeverity.warning : LogSeverity.debug, $"***** {Node.Address} WINS {Cycle.Members.Length}-cycle [{master}] {master.Timestamp.ToString("O")} *****" + (ShowWinnerDetails ? "\n" + ToDebugString() : ""));

            mast = new Master(master);
            // Synchronisation status is taken from the journal at the moment of winning, not
            // re-checked later.
            mast.IsSynchronized = Journal.IsComplete;

            // The winner takes its own local timestamp as the master timestamp, and the attachment
            // timestamp is reset to the same value.
            LastModifiedMaster = LastModifiedLocal;
            LastModifiedAttachment = LastModifiedMaster;

            CongregationState snew = mast;

            MasterList preml = mast.ML.Previous;

            // A first-ever list has no predecessor, so it never enters the synchronize state
            // regardless of the journal.
            if (preml != null)
            {
                NetworkAddress preml_first = mast.ML.Members.First();
                NetworkAddress prevm_first = preml.Members.First();

                if (!preml_first.Equals(prevm_first))
                {
                    Trace(ShowMastering, $"M3848-05: master change {prevm_first} -> {preml_first}, {(!mast.IsSynchronized ? "synchronize" : "ok")} [{mast.ML}] previous [{preml}] ...");
                }

                // When a predecessor exists and the local journal is incomplete, the node first
                // resynchronises its local data; SynchronizeComplete later moves it to the held
                // master state.
                if (!mast.IsSynchronized)
                {
                    snew = new SynchronizeMaster(mast);
                }
            }

            SetState(snew);
        }

        /// <summary>
        /// Noties all waiting nodes of the new master list being available.
        /// </summary>
        void NotifyListeners(MasterList masterlist)
        {
            HashSet<NetworkAddress> inforlsts = new HashSet<NetworkAddress>();

            foreach (NetworkAddress inforaddr in States.OfType<Available>().Select(e => e.Address).Concat(_waiters))
            {
                inforlsts.Add(inforaddr);
            }

            NotifyListeners(masterlist, inforlsts);
        }

        /// <summary>
        /// Noties the indicated listeners of the new master list being available.
        /// </summary>
        void NotifyListeners(MasterList masterlist, IEnumerable<NetworkAddress> listeners)
        {
            // The local node is excluded, so a master never sends its own list to itself.
            foreach (NetworkAddress inforlst in listeners.Where(e => e != Node.Address))
            {
                SendMessage(MessageFactory.CreateMaster(this, inforlst, masterlist, MasterDisposition.primary));
            }
        }

        /// <summary>
        /// Scans the existing token states for the highest master list sequence that has been
        /// previously encoutered.
        /// <para>The states are evaluated by their score, to privilege the node with the highest score to set the
        /// master list, in case this method is also invoked upon a received master message (this happens in case
        /// the master drops out of contingency before the cycle completes).</para>
        /// </summary>
        MasterList GetExistingMasterList()
        {
            // Only tokens of available nodes count, and null lists are dropped by OfType; the
            // highest sequence wins, and with no list reported the result is null.
            return States.OfType<Available>().Select(e => e.Token.MasterListExisting).OfType<MasterList>().OrderByDescending(m => m.Sequence).FirstOrDefault();
        }

        /// <summary>
        /// Creates a new master list from the existing master list and a congregation list of mercury-nodes
        /// captured in the congregation phase.
        /// </summary>
        (MasterList, bool) CreateMasterList()
        {
            MasterList result;

            MasterList ecml = GetExistingMasterList();
            // Only the first Redundancy entries in score order become members; with a redundancy
            // of two and four available nodes, the two highest-scoring addresses form the list,
            // the first of which is the primary.
            NetworkAddress[] ccml = _states.Values.OfType<Available>().OrderBy(e => e, new ScoreComparer()).Select(e => e.Address).Take(Redundancy).ToArray();
            AttachParameters[] attachments = CollectAttachments();
            bool timestamped;

            // The existing list is reused only when nothing is pending and the member set is
            // unchanged; any pending attachment or membership change forces a new, timestamped
            // list chained to the existing one.
            if (ecml != null && attachments.Length == 0 && ecml.AreMembersEqual(ccml))
            {
                /* Existing master list remains in force, no rewinds from new documents being saved are seen. */

                result = ecml;
                timestamped = false;
            }
            else
            {
                /* New members have joined (or no existing master list), create and congregate a new master list. */

                DateTime mlts = TimestampFactory.GetNextTimestamp();

                // The existing list is passed as the predecessor, so Previous on the new list is
                // null only when no node reported an existing list.
                result = new MasterList(Key, ccml, ecml, mlts, attachments);
                timestamped = true;
            }

            return (result, timestamped);
        }

        /// <summary>
        /// Sends a master message directed to a single node.
        /// </summary>
        void SendMasterReplica(MasterList list, NetworkAddress recipient)
        {
            SendMessage(MessageFactory.CreateMaster(this, recipient, list, MasterDisposition.replica));
        }

        /// <summary>
        /// Updates the existing master list by including the specified attachments reported by the nodes
        /// in the distributed state. This method is only called when attachments have been reported that are not
        /// contained in the existing master list.
        /// </summary>
        void ExtendMasterList(Master state, NetworkAddress requestor)
        {
            // With pending attachments the master builds a successor list with the same members,
            // then tells the members and the requestor; otherwise only the requestor receives the
            // current list.
            if (0 < _attachmentspending.Count)
            {
                MasterList existingm = state.ML;

                Trace(ShowMastering, "U3962-06: attachments are pending, extend master-list ...");

                /* Extend the existing (prior master list). */

                DateTime updated = TimestampFactory.GetNextTimestamp();

                MasterList extendedm = new MasterList(Key, existingm.Members, existingm, updated, _attachmentspending.ToArray());

                SetState(new Master(extendedm));

                NotifyListeners(extendedm, extendedm.Members.Union(new NetworkAddress[] { requestor }));
            }
            else
            {
                /* Provide existing master list along with the node requesting this state to consider it. */

                NotifyListeners(state.ML, new NetworkAddress[] { requestor });
            }
        }

        /// <summary>
        /// A secondary node captures the received master list and propagates it further (to all nodes that are
        /// waiting for this state to complete).
        /// </summary>
        void UpdateMasterList(Secondary state, MasterMessage master)
        {
            Trace(ShowMastering, $"M3962-08: master-list update in [{State}] set [{master.List}] ...");

            SetState(new Secondary(master));

            // A secondary forwards the newer list only to its waiters; the master already informed
            // the members.
            NotifyListeners(master.List, _waiters);
        }

        /// <summary>
        /// Updates the expiry of the local consensus state.
        /// </summary>
        /// <param name="ttl">Time in seconds to exire after the current time.</param>
        void UpdateExpiration(double ttl)
        {
            // Expiry is relative to now in seconds, so each state change extends the lifetime from
            // that moment.
            _expires = DateTime.UtcNow.AddSeconds(ttl);
        }

        /// <summary>
        /// Captures messages that must be sent to nodes participating in the distributed state. This allows
        /// the caller to send messages outside a synchronization lock.
        /// </summary>
        void SendMessage(Message message)
        {
            // Messages are only queued here; Release hands them to the caller and empties the
            // queue, so sending happens outside the lock.
            _outgoingmessages = _outgoingmessages ?? new List<Message>();
            _outgoingmessages.Add(message);
        }

        /// <summary>
        /// Provides the locral composite score.
        /// </summary>
        double GetLocalScore()
        {
            double score = -1;

            // A score is reported only once the state is completed and the local node has a state;
            // otherwise the result is -1.
            if (State is ConsensusStateCompleted && _states.TryGetValue(Node.Address, out var sta))
            {
                score = sta.Score;
            }

            return score;
        }

        /// <summary>
        /// True, if a consensus state is acquired (used to evaluate corner cases).
        /// </summary>
        bool _wasacquired;

        /// <summary>
        /// Other, waiting nodes that need to receive the master list as soon as it is completed.
        /// </summary>
        readonly HashSet<NetworkAddress> _waiters;

        /// <summary>
        /// Waiters that already received an insert that needs forwarding.
        /// </summary>
        readonly HashSet<NetworkAddress> _forwardedto;

        /// <summary>
        /// State objects of nodes participating in the distributed state (a state object maybe re-allocated
        /// to indicate changes).
        /// </summary>
        readonly Dictionary<NetworkAddress, IStateOfANode> _states;

        /// <summary>
        /// Attachments scheduled for propagation.
        /// </summary>
        readonly AttachmentCollection _attachmentspending;

        /// <summary>
        /// List of nodes future state inquiries have been made.
        /// </summary>
        readonly HashSet<NetworkAddress> _statuscheck;

        /// <summary>
        /// Congregation tokens that are available for process.
        /// </summary>
        Lazy<CongregationToken[]> _tokens;

        /// <summary>
        /// Number of congregation messages received [to avoid infinite loops].
        /// </summary>
        int _numberofcongregationmessages;

        /// <summary>
        /// Out-going messages accumulated.
        /// </summary>
        List<Message> _outgoingmessages;

        /// <summary>
        /// Expiration of the local state, when the consensus process has not completed and needs to be
        /// supervised.
        /// </summary>
        DateTime _expires;

        /// <summary>
        /// Cycle that has been proposed (based on a snapshot of knowledge at a point in time).
        /// </summary>
        ICycle _cycle;

        /// <summary>
        /// Performance event to measure the time required to agree upon a new master list and to distribute it
        /// to the waiting nodes.
        /// </summary>
        PerformanceEvent _perfe;

        /// <summary>
        /// Comparer used for sorting consensus states by their associated score.
        /// </summary>
        class ScoreComparer : IComparer<IStateOfANode>
        {
            /// <summary>
            /// Compares two node states, sorted by descending score and then by string comparison of the node
            /// network address.
            /// </summary>
            /// <param name="x">First node state.</param>
            /// <param name="y">Second node state.</param>
            public int Compare(IStateOfANode x, IStateOfANode y)
            {
                int sorting;

                // Higher score sorts first, so First() on the ordered states yields the
                // highest-scoring node.
                if (x.Score > y.Score)
                {
                    sorting = -1;
                }
                else if (x.Score < y.Score)
                {
                    sorting = 1;
                }
                else
                {
                    // Equal scores fall back to an ordinal-free string comparison of the address,
                    // so every node orders ties the same way and the same winner is chosen
                    // everywhere. Without this tie-break two nodes with equal scores could each
                    // consider themselves first.
                    sorting = string.Compare(x.Address.SAddress, y.Address.SAddress);
                }

                return sorting;
            }
        }

        /// <summary>
        /// Used to create states for properly synchronizing remote nodes in the distributed consensus state.
        /// A state object is not changed (except for property disclosures), an object is re-allocated to indicate
        /// state changes. The state objects are stored in the distributed state object, used to determine cycles
        /// and to later provide the lists of nodes in various states (e.g. failed, suspect, known, etc).
        /// </summary>
        class Available : IStateOfANode
        {
            /// <summary>
            /// Node address on the diatonic Network.
            /// </summary>
            public NetworkAddress Address { get => Token.Address; }

            /// <summary>
            /// Accepted consensus cycle (missing, if the state is currently unavailable). Represents the cycle
            /// that acts as a candidate from which a master is blessed.
            /// </summary>
            public CycleIdentifier AcceptedCycle { get => Token.AcceptedCycle; }

            /// <summary>
            /// Set to indicate the remote node did not come up to satisfy an optimistic consensus cycle.
            /// </summary>
            public bool IsDefect { get => false; }

            /// <summary>
            /// Congregation token uses to gather routing, score, and cycle information.
            /// </summary>
            public CongregationToken Token { get; }

            /// <summary>
            /// Routing version of the remote node, for evaluating stale routing.
            /// </summary>
            public long RoutingVersion { get => Token.Routing.Version; }

            /// <summary>
            /// Consensus score of the remote node state.
            /// </summary>
            public double Score { get => Token.Score; }

            /// <summary>
            /// State of the remote node.
            /// </summary>
            public CongregationState State { get => null; }

            /// <summary>
            /// Initializes a new instance of the <see cref="Available"/> class.
            /// </summary>
            public Available(CongregationToken token)
            {
                // A token is required because every property of this state reads through it;
                // Address, cycle, score and routing version all come from the token.
                Token = token ?? throw new ArgumentNullException();
            }

            /// <summary>
            /// Debug representation of the object.
            /// </summary>
            public override string ToString()
            {
                return GetType().Name + "(" + AcceptedCycle + ")";
            }
        }

        /// <summary>
        /// Used to create states for properly synchronizing remote nodes in the distributed consensus state.
        /// </summary>
        class Failure : IStateOfANode
        {
            /// <summary>
            /// Node address on the diatonic Network.
            /// </summary>
            public NetworkAddress Address { get; }

            /// <summary>
            /// Accepted consensus cycle (missing, if the state is currently unavailable). Represents the cycle
            /// that acts as a candidate from which a master is blessed.
            /// </summary>
            public CycleIdentifier AcceptedCycle { get => null; }

            /// <summary>
            /// Routing version of the remote node, for evaluating stale routing.
            /// </summary>
            public long RoutingVersion { get => 0; }

            /// <summary>
            /// Routing status received from queried nodes.
            /// </summary>
            public CongregationToken[] RoutingStatus { get => null; }

            /// <summary>
            /// Consensus score of the remote node state.
            /// </summary>
            public double Score { get => -1.0; }

            /// <summary>
            /// State of the remote node.
            /// </summary>
            public CongregationState State { get => null; }

            /// <summary>
            /// Congregation token uses to gather routing, score, and cycle information.
            /// </summary>
            public CongregationToken Token { get => null; }

            /// <summary>
            /// Initializes a new instance of the <see cref="Failure"/> class.
            /// </summary>
            public Failure(NetworkAddress address)
            {
                Address = address;
            }

            /// <summary>
            /// Debug representation of the object.
            /// </summary>
            public override string ToString()
            {
                return GetType().Name;
            }
        }
    }
}
