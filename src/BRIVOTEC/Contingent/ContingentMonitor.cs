/*
 * Keeps one node monitor per network address, creating a local or remote monitor on first request,
 * and tracks contingent membership through lazily evaluated results that are discarded whenever
 * the certificate store or a node entry changes. Certificate-store subject changes and
 * certificate-change events replace the cached member set, which is rebuilt by a membership
 * analysis over the store when next read. New entries raise NodeSetChanged and entry updates raise
 * NodeEntryChanged. The extension class renders every node as a one-line flag summary for
 * diagnostics.
 */
using BRIVOTEC.Consensus;
using BRIVOTEC.Consensus.Abstract;
using ConsensusNode = BRIVOTEC.Consensus.ConsensusNode;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Store;
using Common;
using Common.Stateful;

using System.Collections.Generic;
using System.Linq;
using System;
using System.Text;


namespace BRIVOTEC.Contingent
{
    /// <summary>
    /// Maintains the state of the contingent including communication 
    /// with remote contingent and internal processing of certificates authorizing roles.
    /// </summary>
    
    internal class ContingentMonitor : StatefulObject, IContingentMonitor
    {
        /// <summary>
        /// Built in the constructor from this monitor and the certificate store; supplies Members
        /// and SOCMID.
        /// </summary>
        public ContingentClique Clique
        {get; }
        
        public string ContingentName { get { return Node.ContingentName ; } }
        
        public ICertificateStore CS { get { return Node.CS; } }

        
        /// <summary>
        /// False when no nodes are registered, since Any over an empty snapshot is false.
        /// </summary>
        public bool IsStatusPending { get { return Nodes.Any(s=>s.IsStatusPending); } }

        /// <summary>
        /// The local node is skipped; with no registered nodes All yields true.
        /// </summary>
        public bool IsSynchronized {get {return Nodes.All(e => (e.IsLocal || e.IsSynchronized) ); }}

        /// <summary>
        /// Last time the set of nodes in the contingent was revalidated
        /// </summary>
        /// <remarks>This information is used to recalculate valid contingent roles and to prompt immediate certificate requests</remarks>
        public DateTime LastRevalidated {get; private set; }

        /// <value>the local network address or Address in this CUBE Node</value>
        public NetworkAddress LocalAddress { get { return Node.Address; }}

        public IReadOnlyCollection<IContingentNodeMonitor> Members { get { return Clique.Members; } }
        
        public ConsensusNode Node
        {get;}

        /// <summary>
        /// Each read copies the values under _syncroot, so callers can enumerate while GetEntry
        /// adds nodes.
        /// </summary>
        public IEnumerable<IContingentNodeMonitor> Nodes { get { return GetNodes(); } }

        public int NumberOfConsensusNodes {get { return Members.Count; }}
        
        internal int RejectVotesLimit {get {  return 0; }}

        public byte[] SOCMID {get { return Clique.SOCMID; } }

        private readonly object _syncroot = new object();

        /// <summary>
        /// Keyed by address; entries are added by GetEntry and not removed anywhere in this class.
        /// </summary>
        private readonly Dictionary<NetworkAddress, ContingentNodeMonitor> _nodes;

        /// <summary>
        /// Replaced by InvalidateMembers; ValidateMembers runs only when the Value is first read.
        /// </summary>
        private Lazy<HashSet<IContingentNodeMonitor>> _members;

        private Lazy<bool> _issynchronized;

        public string Tag;


        public ContingentMonitor(ConsensusNode node)
        {
            // Checked first because Clique, CS and every forwarding property read Node.
            Node = node ?? throw new ArgumentNullException();

            _nodes = new Dictionary<NetworkAddress, ContingentNodeMonitor>();

            Clique = new ContingentClique(this, Node.CS);

            // _members is still null here, so the null-coalescing test in InvalidateMembers yields
            // true and the first lazy set is created.
            InvalidateMembers();


            // Events that change the Clique state

            AddHandler<CertificateChangedEvent>(ProcessCertificateChanged);  //got synchronously, queued otherwise
            AddHandler<EntryChangedEvent>(ProcessEntryChanged);              //got synchronously, queued otherwise

            // Events that change the Contingent state
            CS.SubjectChanged += OnSubjectChanged;                               //got synchronously
            
        }

        protected bool Verbose {get { return ClassTrace.IsTraceEnabled(typeof(ContingentMonitorVerboseTraceFlag)); }}

        protected bool ShowValidation {get { return Verbose; }}

        public override string ToString()
        {
            // A Tag of "alpha" gives "ContingentMonitor(alpha)"; a null Tag appends nothing and
            // gives the bare type name.
            return GetType().Name + ((Tag == null) ? null : ("(" + Tag + ")"));
        }

        public string ToDebugString()
        {
            StringBuilder sb = new StringBuilder();
            lock (_nodes)
            {
                 // One line per node, network name and quoted debug state each padded to 30
                 // columns.
                 foreach (var v in _nodes.Values)
                 {
                    sb.AppendLine();
                    sb.AppendFormat("  {0,-30} {1,-30}", v.Subject.NetworkName, v.DebugState.SQLIDQuote());
                 }
            }
            return sb.ToString();
        }


        #region Membership Determination

        private void InvalidateIsSynchronized()
        {
            // A new Lazy drops any cached result; the next Value read reruns
            // ValidateIsSynchronized against current members.
            _issynchronized = new Lazy<bool>(ValidateIsSynchronized);
        }

        private bool ValidateIsSynchronized()
        {
            bool is_synchronized;

            lock (_syncroot)
            {
                // Needs at least three members, each synchronized; two synchronized members still
                // give false.
                is_synchronized = (3 <= Members.Count) && Members.All(e => e.IsSynchronized);
            }

            Trace(ShowValidation, "M5216-13: evaluated [IsSynchronized] as " + is_synchronized + ".");

            return is_synchronized;
        }

        /// <remarks>If called inside a lock block, this method should be flushed at the end of that lock block.</remarks>
        private void InvalidateMembers()
        {
            // A new lazy is made only when none exists or the current one was already evaluated;
            // an unevaluated one is kept because it will read current state anyway. The sync check
            // is invalidated together with it.
            if(_members?.IsValueCreated ?? true)
            {
                InvalidateIsSynchronized();
                _members = new Lazy<HashSet<IContingentNodeMonitor>>(ValidateMembers);
            }
        }

        /// <summary>
        /// Performs a Contingent Membership Analysis (CMA) to determine the set of
        /// contingent members.
        /// </summary>
        /// <remarks>
        /// This method has three purposes:
        /// 1. perform a memberships analysis to determine which nodes are members, which ones are invited, which ones are rejected;
        /// 2. revalidate outstanding certificates which express contingent membership, invited or rejected;
        /// 3. initiate syncing for established members.
        /// </remarks>
        private HashSet<IContingentNodeMonitor> ValidateMembers()
        {
            // Taken before the analysis so ProcessCertificateChanged can tell whether the store
            // changed after this evaluation.
            LastRevalidated = CS.LastModified;

            var analysis = new ContingentMembershipAnalysis(this,CS) {Tag = Tag}; 
            var members = analysis.GetConsensusNodes().ToHashSet();

            Trace(ShowValidation, "M5216-12: using clique (" + members.Select(e => e.Address.NetworkName).ToSeparatorList() + ").");

            return members;
        }

        private void OnSubjectChanged(object sender, CertificateStoreEventArgs args)
        {
            InvalidateMembers();
        }

        #endregion

        #region Node Management

        public IContingentNodeMonitor GetNodeGuard(NetworkAddress address, GuardDisposition disposition)
        {
            // Any disposition other than Unspecified forces creation even for addresses Node does
            // not report as contingent nodes.
            return GetEntry(address,disposition);
        }

        private IEnumerable<IContingentNodeMonitor> GetNodes()
        {
            lock (_syncroot)
            {
                return _nodes.Values.ToList();
            }
        }

        /// <summary>
        /// Called by the node Manifest processor for each zipped contingent member record 
        /// </summary>
        public void LoadMember(ContingentMemberSetupData data)
        {
            // Uses the default Unspecified disposition, so an entry exists only if it was created
            // earlier or Node recognizes data.LNA as a contingent node.
            GetEntry(data.LNA).LoadMember(data);
        }

        #endregion

        #region event processing

        private class CertificateChangedEvent : StatefulObject.EventBase
        {
            public CertificateStoreEventArgs E { get; }

            public CertificateChangedEvent(CertificateStoreEventArgs args) { E = args; }
        }

        private void ProcessCertificateChanged(CertificateChangedEvent e)
        {
            // Skips invalidation when nothing changed since the last analysis; equal timestamps
            // leave the cached set in place.
            if (LastRevalidated < CS.LastModified)
            {
                InvalidateMembers();
            }
        }


        private class EntryChangedEvent : StatefulObject.EventBase
        {
            public ContingentNodeMonitor Entry;

            public EntryChangedEvent(ContingentNodeMonitor centry) {Entry = centry; }
        }
        
        private void ProcessEntryChanged(EntryChangedEvent e)
        {
        }
        
        #endregion

        #region Internal Members

        internal bool GetIsMember(IContingentNodeMonitor monitor)
        {
            lock (_syncroot)
            {
                // Tested against Clique.Members while holding _syncroot.
                return Members.Contains(monitor);
            }
        }

        /// <summary>
        /// Returns the existing entry for the address; otherwise creates one if allowed, and
        /// returns null when creation is not allowed.
        /// </summary>
        private ContingentNodeMonitor GetEntry(NetworkAddress address, GuardDisposition disposition= GuardDisposition.Unspecified)
        {
            ContingentNodeMonitor entry;

            bool isnew = false;
            lock (_syncroot)
            {
                if (!_nodes.TryGetValue(address, out entry))
                {
                    // Creation is allowed for an explicit disposition or for an address Node
                    // reports as a contingent node.
                    if ((GuardDisposition.Unspecified != disposition) || Node.IsContingentNode(address))
                    {

                        // Equality with Node's own address decides between a LocalNodeMonitor and
                        // a RemoteNodeMonitor.
                        bool islocal = address.Equals(LocalAddress);

                        // Throws before insertion, so a name conflict leaves _nodes unchanged.
                        EnsureUniqueNetworkName(address);

                        entry = CreateGuard(address, islocal,disposition);
                        // Falls back to this monitor's Tag when the address has no network name.
                        entry.Tag = address.NetworkName??Tag;
                        _nodes.Add(address, entry);
                        Trace(Verbose, "M4061-08: inserted " + address + ((islocal) ? " (local)" : "") + " now " + _nodes.Count + " node(s).", ToDebugString(), Log.GetStackTrace());
                        isnew = true;

                        // A new node changes the set the cached synchronization result was
                        // computed from.
                        InvalidateIsSynchronized();
                    }
                }
            }

            if (isnew)
            {
                // Raised after the lock is released and only for a freshly inserted entry, so
                // handlers do not run while _syncroot is held.
                TriggerNodeSetChanged();
            }

            return entry;
        }

        private void EnsureUniqueNetworkName(NetworkAddress address)
        {
            // Finds the first known address carrying the same network name.
            var existing = NetworkAddressManager.AM.Addresses.Where(a => a.NetworkName == address.NetworkName).FirstOrDefault();
            // Same name with a different SAddress is a conflict; the same name on the same
            // SAddress passes.
            if(existing != null && existing.SAddress != address.SAddress)
            {
                string message = "R5244-03: CUBE network address duplicate name " + address.ToPrintableString() + " " + existing.ToPrintableString() + ".";
                Warning(true, message ,address.ToDebugString(),existing.ToDebugString());
                throw new ApplicationException(message);
            }
        }

        private ContingentNodeMonitor CreateGuard(NetworkAddress address, bool islocal, GuardDisposition disposition)
        {
            ContingentNodeMonitor entry;
            
            if(islocal)
            {
                // The local monitor takes no disposition; only remote monitors receive it.
                entry = new LocalNodeMonitor(this, address);
            }
            else 
            {
                entry = new RemoteNodeMonitor(this, address,disposition);
            }
            return entry;
        }

        internal bool ShouldAcceptPublicKey(CubeNetPublicKeyInfo publickey)
        {
            // Decided entirely by the node manifest's signer check.
            return Node.Manifest.IsAcceptableNodeSigner(publickey);
        }
        #endregion

        #region Event Handling


        /// <summary>
        /// Notification event triggered whenever the actual set of contingent nodes changes.
        /// </summary>
        public event EventHandler NodeSetChanged;
        public event EventHandler NodeEntryChanged;

        private void TriggerNodeSetChanged()
        {
            // Sender is this monitor and the event arguments are null.
            NodeSetChanged?.Invoke(this,null);
        }

        internal void OnEntryChanged(ContingentNodeMonitor centry)
        {
            // The queued event is handled later by ProcessEntryChanged, while the sync
            // invalidation and NodeEntryChanged happen synchronously, with the entry as sender.
            QueueEvent(new EntryChangedEvent(centry));
            InvalidateIsSynchronized();
            NodeEntryChanged?.Invoke(centry, null);
        }
        #endregion

    }

    public static class ContingentMonitorExtensions
    {
        public static string ToDebugString(this IContingentMonitor monitor, IContingentRoutingTable rt = null)
        {

            StringBuilder sb = new StringBuilder();
            foreach (var node in monitor.Nodes)
            {
                // A node without certificate status gets a default instance so the row still
                // renders.
                var cert = node.CertificateStatus ?? new CertificateSubjectStatus();
                // Without a routing table no route is looked up and the R column stays blank.
                var route = (rt != null) ? rt.GetRoute(node.Address): null;
                // Flag columns in order: A active, L local, M member, S service assigned, >
                // certificate received, < certificate issued, S synchronization completed, R route
                // known; each is blank when false.
                sb.AppendLine("D4748-09: " + node.Address.ToPrintableString().PadRight(12) + " " + node.DebugState.SQLIDQuote().PadRight(16) + " " + (node.IsActive ? "A" : " ") + (node.IsLocal ? "L" : " ") + (node.IsMember ? "M" : " ") + (node.IsServiceAssigned ? "S" : " ") + (node.WasCertReceived ? ">" : " ") + (node.WasCertIssued ? "<" : " ") + (node.Synchronization == SynchronizationState.Completed ? "S" : " ") + ((route!=null) ? "R" : " ") + " " + node.Synchronization.ToString().SQLIDQuote().PadRight(16));
            }
            return sb.ToString();
        }
    }
}
