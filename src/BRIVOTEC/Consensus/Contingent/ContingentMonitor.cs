using System;
using System.Collections.Generic;
using System.Linq;

using Common;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Consensus.Contingent
{
  /// <summary>
  /// An implementation of a contingent node monitor. The contingent is a set of CUBE nodes identified for consensus assessments
  /// as determined by the locally bound dynamic endpoint router. The monitor maintains information about observed nodes.
  /// 
  /// The enclosed contingent node detectors are monitoring agents that maintain detailed network and certificate information
  /// about a specified target CUBE node.
  /// </summary>
    internal class ContingentMonitor : IContingentMonitor
    {
        /// <summary>
        /// Construct a contingent monitor for the named contingent.
        /// </summary>
        /// <param name="contingentname">The contingent name.</param>
        /// <param name="localaddress">The address of the local node.</param>
        public ContingentMonitor(string contingentname, NetworkAddress localaddress)
        {
            ContingentName = contingentname;
            LocalAddress = localaddress ?? throw new ArgumentNullException(nameof(localaddress));
            _nodes = new Dictionary<NetworkAddress, ContingentNodeEntry>();
        }

        /// <summary>
        /// The name of this contingent as defined by the associated dynamic routing table.
        /// </summary>
        public string ContingentName { get; }

        /// <summary>
        /// Return the computed contingent node monitors that are members of the one or more service contingents.
        /// </summary>
        public IEnumerable<IContingentNodeMonitor> Nodes
        {
            get
            {
                // Only entries whose service names include ContingentName are returned. Entries
                // created for other services stay in the dictionary but are hidden here.
                return GetMonitors();
            }
        }

        /// <summary>
        /// Return the BRIVOTEC address associated with the local node.
        /// </summary>
        protected NetworkAddress LocalAddress { get; }

        /// <summary>
        /// Get the synchronization state of the consensus nodes in the contingent.
        /// </summary>
        public bool IsSynchronized
        {
            get
            {
                // The local node always counts as synchronized, even if its state was reset. An
                // empty assigned set yields true, because All over no items is true.
                return(from e in GetMonitors() select (e.IsLocal || e.IsSynchronized)).All(e => e);
            }
        }

        /// <summary>
        /// Get or set the count of known consensus nodes contingency.
        /// </summary>
        public int NumberOfConsensusNodes { get; private set; }

        /// <summary>
        /// Get a count of the maximum allowed reject votes.
        /// </summary>
        internal int RejectVotesLimit => 0;
        /// <summary>
        /// Determine whether synchronization with one or more nodes of this contingent is not yet possible.
        /// A status synchronization has been scheduled.
        /// </summary>
        public bool IsStatusPending => Nodes.Any(s => s.IsStatusPending);

        /// <summary>
        /// Trigger this event to indicate when the node set status is changed.
        /// </summary>
        public event EventHandler? NodeSetChanged;

        /// <summary>
        /// The node monitor array contains a monitor for each observed the node.
        /// </summary>
        private readonly Dictionary<NetworkAddress, ContingentNodeEntry> _nodes;
        /// <summary>
        /// Get a flag indicating whether the contingent monitor is in verbose mode.
        /// </summary>
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(ContingentMonitorVerboseTraceFlag));
        /// <summary>
        /// Provides a printable string representing this instance.
        /// </summary>
        /// <returns>String representation.</returns>
        public override string ToString()
        {
            // The tag appears in parentheses only when one is set, for example
            // "ContingentMonitor(a)", or just the type name otherwise.
            return (GetType().Name) + ((Tag == null) ? (null) : ("(" + Tag + ")"));
        }
        /// <summary>
        /// Define a tracing string.
        /// </summary>
        public string Tag = null;
        /// <summary>
        /// Submit a formatted trace to the log service.
        /// </summary>
        /// <param name="condition">Trace condition.</param>
        /// <param name="message">Trace message.</param>
        /// <param name="data">Trace data.</param>
        protected void Trace(bool condition, string message, params Object[] data)
        {
            // Formatting and submission happen only when the condition is true, so verbose traces
            // cost nothing when the flag is off.
            if (condition) Log.Create(LogSeverity.network).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }
        /// <summary>
        /// Populate the entry display with the certificate list and cube bindings.
        /// </summary>
        /// <param name="store"></param>
        public void Populate(ICertificateStore store)
        {
            foreach(CertificateSubjectStatus d in store.Certificates)
            {
                // Each certificate may create a new entry through GetEntry, so populating a store
                // can raise NodeSetChanged once per new address.
                Populate(d);
            }
        }
        /// <summary>
        /// Populate a certificate subject for the node entry identified by the subject address.
        /// </summary>
        /// <param name="cs"></param>
        public void Populate(CertificateSubjectStatus cs)
        {
            // determine the address for the peer settings. 
            Subject subject = cs.Subject;
            // The entry key comes from the subject's network name and public key. Two certificate
            // records that compute the same address therefore share one entry, and the later one
            // replaces the earlier status.
            NetworkAddress address = NetworkAddressManager.ComputeAddress(subject.NetworkName, subject.PublicKey);
            ContingentNodeEntry entry = GetEntry(address);
            entry.RegisterCertificateStatus(cs);
        }
        /// <summary>
        /// Return the monitor instance associated with the specified and created as needed.
        /// </summary>
        /// <param name="address">The node address.</param>
        public IContingentNodeMonitor AcquireMonitor(NetworkAddress address)
        {
            return GetEntry(address);
        }
        /// <summary>
        /// Reset the synchronization state of the contingent nodes to the NotStarted state.
        /// </summary>
        public void ResetSynchronization()
        {
            lock (_nodes)
            {
                foreach (ContingentNodeEntry node in _nodes.Values)
                {
                    node.ResetSynchronization();
                }
            }
        }
        /// <summary>
        /// Revalidate the assessments of each of the contingent nodes and perform the decision function on the set
        /// using the specified certificate store. Contingent consensus nodes are participants with matching service
        /// prefix defined by the contingent name and valid Subject data in the associated certificate store.
        /// </summary>
        /// <param name="certificates"></param>
        public void Revalidate(ICertificateStore certificates)
        {
            int consensus = 0;

            // capture the computed list of contingent members.
            ContingentMembershipAnalysis analysis = new ContingentMembershipAnalysis(this, certificates) { Tag = Tag};
            // Copied into a hash set so each membership test in the loop below is a constant-time
            // lookup on the monitor reference.
            HashSet<IContingentNodeMonitor> consensusnodes =
              new HashSet<IContingentNodeMonitor>(analysis.GetConsensusNodes());

            // update the IsMember member which indicates participants in the consensus assessment
            lock (_nodes)
            {
                foreach (ContingentNodeEntry node in _nodes.Values)
                {
                    // each node entry reflects whether it IS or IS NOT a member.
                    node.IsMember = consensusnodes.Contains(node);
                    consensus += node.IsMember ? 1 : 0;
                }
                // Assigned inside the lock so the count always matches the IsMember flags just
                // set. For example, five entries with three in the consensus set give 3.
                NumberOfConsensusNodes = consensus;
            }
            // Trace the set and update the count of contingent nodes.
            Trace(Verbose, "M4749-06: contingent revalidation found " + NumberOfConsensusNodes + " consensus nodes.");
        }
        /// <summary>
        /// Fetch the node monitor or create a new one as needed.
        /// </summary>
        /// <param name="address">The address for the identified CUBE instance.</param>
        /// <returns>The monitor entry over the node.</returns>
        private ContingentNodeEntry GetEntry(NetworkAddress address)
        {
            bool nodechanged = false;

            // get the node entry or create a new one
            ContingentNodeEntry result = null;
            lock (_nodes)
            {
                // Lookup and insert happen under one lock, so concurrent callers for the same
                // address always receive the same entry and never create a duplicate.
                if (_nodes.TryGetValue(address, out result) == false)
                {
                    // when we create a new entry, bind the local reference if local address is specified.
                    bool islocal = address.Equals(LocalAddress);

                    result = new ContingentNodeEntry(this, address, islocal)
                    {
                        // assign the execution tag.
                        Tag = Tag
                    };

                    _nodes.Add(address, result);
                    // The debug dump is built on every insert, even when verbose tracing is off,
                    // because the argument is evaluated before Trace checks the condition.
                    Trace(Verbose, "M4061-08: inserted " + address + (islocal ? " (local)" : "") + " now " + _nodes.Count + " node(s)." ,ContingentMonitorExtensions.ToDebugString(this));
                    nodechanged = true;
                }
            }
            // Only trigger an update in the event something changes.
            if (nodechanged)
            {
                // Fired only when a new address was inserted. Repeated lookups of a known address
                // never raise NodeSetChanged.
                TriggerNodeSetChanged();
            }
            return result;
        }
        /// <summary>
        /// Get a list of node monitors that are members of the service contingent monitored by this contingent monitor instance.
        /// </summary>
        /// <returns></returns>
        private IEnumerable<IContingentNodeMonitor> GetMonitors()
        {
            lock (_nodes)
            {
                // Materialized under the lock so callers enumerate a snapshot, not the live
                // dictionary, and later inserts cannot invalidate their iteration.
                return _nodes.Values.Where(n => n.IsServiceAssigned).ToList();
            }
        }
        /// <summary>
        /// Send out the event indicating that the monitor node set has changed.
        /// </summary>
        private void TriggerNodeSetChanged()
        {
            NodeSetChanged?.Invoke(this, null);
        }

    }

    /// <summary>
    /// Associate the node communication data with the node entry. This allows for access by both consensus monitoring and consensus agreement between the two.
    /// 
    /// This method(implementation) is provided as an embedded class to support association between the managed contigent node
    /// list and the individual node data. 
    /// 
    /// NOTE: This shall not be extended beyond node monitoring. The parent monitor shall not provide access to external data members.
    /// Thread safety shall be soley managed by this class.
    /// </summary>
    internal class ContingentNodeEntry : IContingentNodeMonitor
    {

        /// <summary>
        /// The thread syncronization
        /// </summary>
        private readonly object _syncroot = new object();
        /// <summary>
        /// Construct a node entry for the specified monitor and node address.
        /// </summary>
        public ContingentNodeEntry(ContingentMonitor monitor, NetworkAddress address, bool islocal)
        {
            Monitor = monitor ?? throw new ArgumentNullException();
            Address = address ?? throw new ArgumentNullException();

            // The status starts as an empty object rather than null, so Subject reads the subject
            // of that empty status until a certificate is registered.
            CertificateStatus = new CertificateSubjectStatus();
            IsLocal = islocal;
            // A local entry begins in Completed because no peer synchronization with itself is
            // needed. Remote entries begin in NotStarted, so StartSynchronization can be called
            // once.
            SetState(IsLocal ? SynchronizationState.Completed : SynchronizationState.NotStarted);

            _certificates = new SortedList<DateTime,CertificateSubjectStatus>();
            _bindings = new Dictionary<NetworkAddress, AdapterData>();
            _servicnames = new HashSet<string>();
        }
        /// <summary>
        /// Define a tracing string.
        /// </summary>
        public string Tag;
        /// <summary>
        /// The endpoint address.
        /// </summary>
        public NetworkAddress Address { get; }
        /// <summary>
        /// Get the set of interfaces that point to the node.
        /// </summary>
        public IEnumerable<AdapterData> Bindings
        {
            get
            {
                return GetBindings();
            }
        }
        /// <summary>
        /// Get the subject data node as determined by the presence of the certificate data.
        /// </summary>
        public CertificateSubjectStatus CertificateStatus{ get; private set; }
        /// <summary>
        /// Reflects whether subject data is available for the node.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return Subject != null;
            }
        }
        /// <summary>
        /// Get or set a flag indicating the entry is bound to the local node.
        /// </summary>
        public bool IsLocal { get; private set; }
        /// <summary>
        /// Return true if the last status message sent has not cleared. 
        /// </summary>
        public bool IsStatusPending => _laststatusrequest != null;
        /// <summary>
        /// Get a flag indicating if this node supports a specified service name.
        /// </summary>
        public bool IsServiceAssigned => GetIsServiceAssigned();
        /// <summary>
        /// Return true if the this CUBE node has at least one service endpoint assigned to the contingent.
        /// </summary>
        private bool GetIsServiceAssigned()
        {
            lock (_syncroot)
            {
                // Membership in the contingent is an exact match between the contingent name and
                // one registered service name.
                return _servicnames.Contains(Monitor.ContingentName);
            }
        }
        /// <summary>
        /// IsMember indicates whether the node is a participant in the consensus (survives pruning of loosers).
        /// </summary>
        public bool IsMember { get; internal set; }
        /// <summary>
        /// Reflects whether we are completely synchronized.
        /// </summary>
        public bool IsSynchronized
        {
            get
            {
                return (SynchronizationState.Completed == Synchronization) ? true : false;
            }
        }
        /// <summary>
        /// Get the last computed or provided last revtime stamp. For synchronization to complete, we ned to receive back the last RTS.
        /// </summary>
        public DateTime LastRTS { get; private set; }
        /// <summary>
        /// Return the monitor instance.
        /// </summary>
        protected ContingentMonitor Monitor { get; }
        /// <summary>
        /// Get the subject of the certificate data for node identification.
        /// </summary>
        public Security.Data.Subject Subject
        {
            get
            {
                return CertificateStatus?.Subject;
            }
        }
        /// <summary>
        /// Get the synchronization state.
        /// </summary>
        public SynchronizationState Synchronization
        {
            get
            {
                return _syncstate;
            }
        }
        /// <summary>
        /// Define the certificate list ordered by time.
        /// </summary>
        private readonly SortedList<DateTime, CertificateSubjectStatus> _certificates;
        /// <summary>
        /// Define the endpoint constructs.
        /// </summary>
        private readonly Dictionary<NetworkAddress, AdapterData> _bindings;
        /// <summary>
        /// Define the caller valid service names.
        /// </summary>
        private readonly HashSet<string> _servicnames;
        /// <summary>
        /// Track the node synchronization state.
        /// </summary>
        private SynchronizationState _syncstate;
        /// <summary>
        /// Saved status request message for STATUS_SIGNAL messages when we bind to the node router thread.
        /// </summary>
        private StatusMessage? _laststatusrequest;
        /// <summary>
        /// Return a flag indicating whether to show the states in verbose mode.
        /// </summary>
        private bool ShowState => false;
        /// <summary>
        /// Provides a printable string representing this instance.
        /// </summary>
        /// <returns>String representation.</returns>
        public override string ToString()
        {
            return "ContingentEntry(" + Tag + ", " + Address + ")";
        }
        /// <summary>
        /// Submit a formatted trace to the log service.
        /// </summary>
        /// <param name="condition">Trace condition.</param>
        /// <param name="message">Trace message.</param>
        private void Trace(bool condition, string message)
        {
            if (condition) Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
        }
        /// <summary>
        /// Set the transition state. The new state.
        /// </summary>
        /// <param name="snew"></param>
        private void SetState(SynchronizationState snew)
        {
            // Only real transitions are traced and stored, so setting the same state again is a
            // no-op.
            if (_syncstate != snew)
            {
                Trace(ShowState, "M4747-04: state [" + _syncstate.ToString() + "] => [" + snew.ToString() + "] ...");
                _syncstate = snew;
            }
        }
        /// <summary>
        /// Register the certificate subject data.
        /// </summary>
        /// <param name="cs"></param>
        public void RegisterCertificateStatus(CertificateSubjectStatus cs)
        {
            lock (_syncroot)
            {
                CertificateStatus = cs;
            }
        }

        /// <summary>
        /// Register the endpoint values for the node entry specified by the uri with the provided node data.
        /// </summary>
        /// <param name="sep"></param>
        public void RegisterEndpoint(ServiceEndpointDescriptor sep)
        {
            // copy the endpoint descriptors up to the node monitor level.
            // there will be one for each binding interface combination.
            foreach (AdapterData b in sep.Bindings)
            {
                // register an entry in the service locator for this node.
                // named servicename @ uri : AdapterNode
                RegisterBinding(b);
            }
        }
        /// <summary>
        /// Register a service name for this contingent node. We just keep a record of endpoint providers
        /// that are active.
        /// </summary>
        /// <param name="servicename"></param>
        public void RegisterService(string servicename)
        {
            lock (_syncroot)
            {
                // add the name to the list. We then can check for whether
                // this node is a participant in a contingent.
                if ( _servicnames.Add(servicename))
                {
                    // this is a useful assessment during tracing because we can see the services during
                    // refresh polling calls.
                    Trace(false, "R4770-05: CUBE node " + Address +
                      " service " + servicename.Quote() + " added.");
                }
            }
        }
        /// <summary>
        /// Set the last RTS computed or provided else as the last timestamp received as part of 
        /// node meta data transit.
        /// </summary>
        /// <param name="sdata"></param>
        public void SetLastRTS(SynchronizationData sdata)
        {
            // Timestamps are accepted only while a synchronization is Pending. In NotStarted or
            // Completed the data is ignored, and LastRTS is left unchanged.
            if(SynchronizationState.Pending == Synchronization)
            {
                // set the synchronization state to completed when the following conditions hold:
                // 1. the last timestamp received deltas matches the last RTS timestamp locally.
                // 2. there are no outstanding consensus keys that are in transit.

                // check the last timestamp in the received timestamad data is the last thing we have sent.
                if(LastRTS < sdata.LastTimestamp)
                {
                    LastRTS = sdata.LastTimestamp;
                }
                // if we have no lost consensus keys, then we are synchronized.
                if( (sdata.LostConsensusKeys?.Length ?? 0) == 0)
                {
                    SetState(SynchronizationState.Completed);
                }
            }
        }
        /// <summary>
        /// Record that we have sent an outbound status message which is pending.
        /// </summary>
        /// <param name="message"></param>
        public void SetStatusPending(StatusMessage message)
        {
            // we assume there is only ever one status inflight at a time.
            _laststatusrequest = message;
        }
        /// <summary>
        /// If we receive back the message we have sent awaiting return, then clear the pending
        /// and return. False indicates this does not match the current active request.
        /// </summary>
        /// <param name="message"></param>
        public bool ClearPending_STATUS(BRIVOTEC.Network.Message message)
        {
            // presume we do not clear the status.
            bool result = false;

            // The field is read once into a local, so the null check and the timestamp comparison
            // use the same request.
            StatusMessage? smsg = _laststatusrequest;
            // The pending request is cleared only when the reply's request timestamp equals the
            // stored request's timestamp. Replies to any earlier request leave it pending and
            // return false.
            if (smsg != null && message.RequestTimestamp == smsg.Timestamp)
            {
                // clear the pending request because the timestamps match. We are single threaded on recv/send
                // meaning that the send thread and the recv thread have executed a transactional call.
                _laststatusrequest = null;
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Start the synchronization process. We set the state and return the current state of the LastRTS timestamp.
        /// </summary>
        /// <param name="lastrts"></param>
        /// <returns></returns>
        public DateTime StartSynchronization(DateTime lastrts)
        {
            // check the state to see if we have a synchronization already started.
            if(SynchronizationState.NotStarted == Synchronization)
            {
                // start the synchronization if it is not started.
                SetState(SynchronizationState.Pending);
                // The caller's timestamp is taken only on a fresh start. SetLastRTS can then raise
                // it.
                LastRTS = lastrts;
            }
            else
            {
                throw new InvalidOperationException("E3959-07: synchronization was not started.");
            }
            return LastRTS;
        }
        /// <summary>
        /// Reset the synchronization state to the initial conditions. This resets the timestamp.
        /// </summary>
        public void ResetSynchronization()
        {
            // The state change comes before the timestamp reset. A local entry also drops to
            // NotStarted here, although IsSynchronized on the monitor still counts it through
            // IsLocal.
            SetState(SynchronizationState.NotStarted);
            LastRTS = default(DateTime);
        }
        /// <summary>
        /// Register the binding returned for the node data.
        /// </summary>
        /// <param name="binding"></param>
        private void RegisterBinding(AdapterData binding)
        {
            lock (_bindings)
            {
                // Keyed by adapter address, so a later binding for the same adapter replaces the
                // earlier one instead of adding a second entry.
                _bindings[binding.AdapterAddress] = binding;
            }
        }
        /// <summary>
        /// Return a list of all bindings.
        /// </summary>
        /// <returns></returns>
        private IEnumerable<AdapterData> GetBindings()
        {
            lock(_bindings)
            {
                // A copy is returned so callers can enumerate while other threads register
                // bindings.
                return _bindings.Values.ToList();
            }
        }
        /// <summary>
        /// Invalidate any cached valid subject.
        /// </summary>
        private void InvalidateSubject()
        {
            _subject = null;
        }
        /// <summary>
        /// define a cache data for the node subject.
        /// </summary>
        private Security.Data.Subject _subject;
        /// <summary>
        /// Select the most recent valid certificate for reporting on node properties.
        /// </summary>
        /// <returns></returns>
        private Security.Data.Subject ValidateSubject()
        {
            Security.Data.Subject result;
            if (_subject == null)
            {
                // The SortedList is ordered by DateTime key, so the last value is the certificate
                // with the latest time. With no certificates the cache stays null, and the lookup
                // repeats on the next call.
                result = _subject = _certificates.Values.LastOrDefault()?.Subject;
            }
            else
            {
                result = _subject;
            }
            return result;
        }
    }
}
