using System;
using System.Collections.Generic;
using System.Linq;

using Common;
using Common.Collections;
using Common.Statistics;
using Common.Stateful;

using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Consensus.Statistics;

namespace BRIVOTEC.Consensus
{
    /// <summary>
    /// This class monitors the needs to refresh NAT table entries for neighbors.
    /// </summary>
    internal class RefreshMonitor : StatefulObject, IRefreshMonitor
    {
        /// <summary>
        /// This entry describes the need to refresh a consensus key.
        /// </summary>
        private class Entry
        {
            /// <summary>
            /// Creates a new instance of the entry class.
            /// </summary>
            /// <param name="parent"></param>
            /// <param name="key"></param>
            public Entry(RefreshMonitor parent, ConsensusKey key)
            {
                Parent = parent;
                Key = key;

                // A score of -1 marks an entry that has not yet been scored; it sorts below any
                // real score, so such entries are not mapped until a capture or LoadingCompleted
                // assigns one.
                Score = -1;
            }

            /// <summary>
            /// Gets the key of the entry.
            /// </summary>
            public ConsensusKey Key { get; }

            /// <summary>
            /// Gets the parent of the entry.
            /// </summary>
            public RefreshMonitor Parent { get; }

            /// <summary>
            /// Tracks the timestamp of ring where captures were reported from.
            /// </summary>
            public DateTime LastMasterTS { get; private set; }

            /// <summary>
            /// Tracks the timestamp of the previous refresh check.
            /// </summary>
            public DateTime LastCheckedTS { get; private set; }

            /// <summary>
            /// Gets the score of the key in the routing table.
            /// </summary>
            public double Score { get; private set; }

            /// <summary>
            /// Registers a new detected with the entry.
            /// </summary>
            /// <param name="data"></param>
            public void Detected(ConsensusKeySetupData data)
            {
                UpdateMasterTS(data.MasterTS);
            }

            /// <summary>
            /// Registers a lost keys.
            /// </summary>
            public void Lost()
            {
                // nothing to do here.
            }

            /// <summary>
            /// Register a captured key.
            /// </summary>
            /// <param name="ml"></param>
            /// <param name="score"></param>
            /// <param name="position"></param>
            public void Captured(MasterList ml, double score, int position)
            {
                // Only a strictly newer master timestamp updates the score, so a stale or repeated
                // capture never moves the entry in the affinity map.
                if (UpdateMasterTS(ml.Timestamp))
                {
                    // and the score update
                    Score = score;

                    // update the current entry mapping
                    Parent.UpdateMapping(this);
                }
            }

            /// <summary>
            /// Sets an initial score for a deteced key, after unity node finished loading.
            /// </summary>
            /// <param name="score"></param>
            public void SetInitialScore(double score)
            {
                // attribute
                Score = score;

                // and update current map
                Parent.UpdateMapping(this);
            }

            /// <summary>
            /// Registers a discarded key in the monitor.
            /// </summary>
            public void Discarded()
            {
                // Removal goes through the parent so the entry leaves both the key dictionary and
                // the affinity map together.
                Parent.RemoveEntry(this);
            }

            /// <summary>
            /// Performs timestamp comparison and assignment.
            /// </summary>
            /// <param name="masterTS"></param>
            /// <returns></returns>
            private bool UpdateMasterTS(DateTime masterTS)
            {
                var result = false;
                // Strict comparison: an equal timestamp is treated as already seen and returns
                // false.
                if (LastMasterTS < masterTS)
                {
                    LastMasterTS = masterTS;
                    result = true;
                }
                return result;
            }

            /// <summary>
            /// Records that the entry was checked.
            /// </summary>
            public void UpdateLastChecked()
            {
                LastCheckedTS = DateTime.UtcNow;
            }

            /// <summary>
            /// Score under which the entry currently sits in the affinity map, or null when
            /// unmapped; RemoveMapping needs it because Score may already hold the new value.
            /// </summary>
            internal double? MappedScore;
        }

        /// <summary>
        /// Refresh rate in entries per second
        /// </summary>
        public double RefreshRate
        {
            get
            {
                return _ratecomputer.TargetRate;
            }
            set
            {
                _ratecomputer.TargetRate = value;
            }
        }

        /// <summary>
        /// Maximum entries to return per call.
        /// </summary>
        public int RefreshLimit => 1;

        /// <summary>
        /// Creates a new instance of the consensus refresh monitor.
        /// </summary>
        public RefreshMonitor()
        {
            _entries = new Dictionary<ConsensusKey, Entry>();

            // affinitymap and queue
            _affinitymap = new SortedDictionary<double, OrderedSet<Entry>>();

            // pending collection
            _pending = new HashSet<Entry>();

            _ratecomputer = new RateComputer();
        }

        /// <summary>
        /// Tag for this monitor instance.
        /// </summary>
        public string Tag { get; set; }

        /// <summary>
        /// Evaluated on each access, so tracing can be switched on or off at runtime.
        /// </summary>
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(RefreshMonitor));

        /// <summary>
        /// Reports a string description of the refresh monitor.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return GetType().Name + "(" + Tag + ")";
        }

        /// <summary>
        /// Registers a newly captured key.
        /// </summary>
        public void Captured(MasterList ml, double score, int position)
        {
            Trace(Verbose, "M4775-03: key " + ml.ConsensusKey.To7String() + " capture " + position + ": " + score.ToString("0.000"));

            // A capture creates the entry if it does not exist, so captures for unknown keys are
            // still tracked.
            var entry = GetEntry(ml.ConsensusKey, true);
            entry.Captured(ml, score, position);

            // Completing a pending refresh feeds the measured rate; a capture for a key that was
            // never scheduled is not counted.
            ReportComplete(entry);
        }

        /// <summary>
        /// Registers a detected key.
        /// </summary>
        /// <param name="data"></param>
        public void Detected(ConsensusKeySetupData data)
        {
            var entry = GetEntry(data.Key, true);
            entry.Detected(data);
        }

        /// <summary>
        /// Registers a discarded key in the monitor.
        /// </summary>
        /// <param name="key"></param>
        public void Discarded(ConsensusKey key)
        {
            // Discarding an unknown key is ignored rather than creating an entry only to remove
            // it.
            var entry = GetEntry(key, false);
            if (entry != null)
            {
                entry.Discarded();

                ReportComplete(entry);
            }
        }

        /// <summary>
        /// Registers a lost key.
        /// </summary>
        /// <param name="key"></param>
        public void Lost(ConsensusKey key)
        {
            var entry = GetEntry(key, true);
            entry.Lost();
        }

        /// <summary>
        /// Used to update the initial score for detected keys once node is loaded.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="routing"></param>
        public void LoadingCompleted(BRIVOTEC.Network.NetworkAddress address, RoutingVector routing)
        {
            /** NOTE: This is because neighbors detected while the node is loading may not have been assigned a score, 
            * which is updated only when the node would receive a master for that key */
            lock (_entries)
            {
                foreach (var entry in _entries.Values)
                {
                    // Every known entry is rescored, including ones that already had a score from a
                    // capture.
                    var candidate = ConsensusCycleOperations.GetCandidate(address, routing, entry.Key);

                    entry.SetInitialScore(candidate.Score);
                }
            }

            Trace(Verbose, "M4775-07: affinity map contains " + _affinitymap.Count + " entries.");
        }

        /// <summary>
        /// Refreshes the next set of consensus key.
        /// This method is called by the node's maintenance process.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ConsensusKey> GetNextConsensusKeysToRefresh()
        {
            var result = new List<ConsensusKey>();

            // Each successful Schedule consumes one slot of the target rate, so the number of keys
            // returned per call is bounded by the rate, not by the map size.
            while (_ratecomputer.Schedule())
            {
                // Taken entries are removed from the affinity map; they return only when a later
                // capture or initial score remaps them.
                var entry = GetNextMapping();
                if (null == entry)
                {
                    break;
                }

                _pending.Add(entry);
                result.Add(entry.Key);
            }

            using (var cur = new PerformanceEvent("CUBE.Unity.Refresh.Scheduled"))
            {
                cur.NumberOfEvents = result.Count;
            }
            return result;
        }

        /// <summary>
        /// Refreshes the next set of consensus key without taking into account the capture rate.
        /// This method is called by the node's maintenance process.
        /// </summary>
        /// <returns></returns>
        public  IEnumerable<ConsensusKey> GetNextConsensusKeysToRefresh001()
        {
            // Unlike the scheduled variant, entries here stay in the affinity map and are picked
            // by oldest check time instead of lowest score.
            var now = DateTime.UtcNow;
            double time = (now - _lasttrigger).TotalSeconds;
            // Elapsed time is clamped to 0.1 to 5 seconds; at a rate of 2 per second, 3 s gives
            // ceil(6) = 6 keys and 10 ms gives ceil(0.2) = 1.
            if (5 < time)
            {
                time = 5;
            }

            if (time < 0.1)
            {
                // this avoids no entries to be returned because time is 1 or 2 ms.
                time = 0.1;
            }

            int count = (int)Math.Ceiling(time * RefreshRate);

            // only return if the pending keys plus the count do not exceed the refresh limit.
            if (_pending.Count + count <= RefreshLimit)
            {
                // order the entries by those that are the MOST STALE, first.
                foreach (var entry in _entries.Values.OrderBy(e=> e.LastCheckedTS).Take(count)) 
                {
                    entry.UpdateLastChecked();
                    _pending.Add(entry);

                    yield return entry.Key;
                }
            }
            // Runs only after the caller finishes enumerating, since this is an iterator; an
            // abandoned enumeration leaves the previous trigger time.
            _lasttrigger = now;
        }

        #region Entries

        /// <summary>
        /// Removes a given entry from its current mapping.
        /// </summary>
        /// <param name="entry"></param>
        private void RemoveMapping(Entry entry)
        {
            lock (_affinitymap)
            {
                // Entries with no recorded mapping are left alone, so removing twice is harmless.
                if (entry.MappedScore is double current)
                {
                    if (_affinitymap.TryGetValue(current, out var set))
                    {
                        if (set.Remove(entry))
                        {
                            if (set.Count == 0)
                            {
                                // Empty score buckets are dropped so FirstOrDefault in
                                // GetNextMapping never lands on an empty set.
                                _affinitymap.Remove(current);
                            }
                        }
                    }
                    entry.MappedScore = default;
                }
            }
        }

        /// <summary>
        /// Updates the mapping of a given entry.
        /// </summary>
        /// <param name="entry"></param>
        private void UpdateMapping(Entry entry)
        {
            // Read before the lock; the entry is rekeyed under its current score even if it was
            // already mapped under the same score.
            var slot = entry.Score; // not really an slot, but it could be.
            lock (_affinitymap)
            {
                // Removing first keeps each entry in at most one bucket of the map.
                RemoveMapping(entry);

                OrderedSet<Entry> set;
                if (!_affinitymap.TryGetValue(slot, out set))
                {
                    set = new OrderedSet<Entry>();
                    _affinitymap.Add(slot, set);
                }

                set.Add(entry);
                entry.MappedScore = slot;
            }
        }

        /// <summary>
        /// Returns the next entry to refresh.
        /// </summary>
        /// <returns></returns>
        private Entry GetNextMapping()
        {
            Entry result = null;
            lock (_affinitymap)
            {
                do
                {
                    // The lowest score comes first because the map is sorted ascending; on an
                    // empty map the default pair has a null set and the loop exits.
                    var candidates = _affinitymap.FirstOrDefault();
                    var set = candidates.Value;
                    if (null == set)
                    {
                        break;
                    }
                    result = set.RemoveFirst();

                    if (set.Count == 0)
                    {
                        _affinitymap.Remove(candidates.Key);
                    }
                }
                while (result == null); // this must break when the dictionary is empty.
            }
            return result;
        }

        /// <summary>
        /// Returns an entry, or creates it if it requested.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="createif"></param>
        /// <returns></returns>
        private Entry GetEntry(ConsensusKey key, bool createif = true)
        {
            Entry result = null;
            lock (_entries)
            {
                // Non-short-circuit & still performs the lookup; an entry is created only when it
                // is missing and creation was requested, otherwise the result stays null.
                if (!_entries.TryGetValue(key, out result) & createif)
                {
                    result = new Entry(this, key);
                    _entries.Add(key, result);
                }
            }
            return result;
        }

        /// <summary>
        /// Removes an existing entry from the monitor.
        /// </summary>
        /// <param name="entry"></param>
        private void RemoveEntry(Entry entry)
        {
            lock (_entries)
            {
                // The mapping is removed only if the key was present, so a second discard does
                // nothing.
                if (_entries.Remove(entry.Key)) // removes from the entries
                {
                    RemoveMapping(entry); // removes from the scheduling
                }
            }
        }

        #endregion

        #region Rate

        /// <summary>
        /// Reports completion of a given entry, for rate measurement.
        /// </summary>
        /// <param name="entry"></param>
        private void ReportComplete(Entry entry)
        {
            // Only entries handed out for refresh count towards the measured completion rate.
            if (_pending.Remove(entry))
            {
                _ratecomputer.Report();
            }
        }

        #endregion

        /// <summary>
        /// This timestamp is tracked for entries fetched using the refresh monitor only.
        /// </summary>
        private DateTime _lasttrigger;

        private readonly Dictionary<ConsensusKey, Entry> _entries;

        /// <summary>
        /// The set of entries that are pending a refresh.
        /// </summary>
        private readonly HashSet<Entry> _pending;

        /// <summary>
        /// Maps one or more entries to a particular entry in the affinity map,
        /// </summary>
        private readonly SortedDictionary<double, OrderedSet<Entry>> _affinitymap;

        private readonly RateComputer _ratecomputer;
    }

    /// <summary>
    /// Provides methods to compute the Urn of a consensus node.
    /// </summary>
    internal class Urn
    {
        /// <summary>
        /// Creates a new instance of the <see cref="Urn"/> class.
        /// </summary>
        public Urn()
        {
            // One weight per routing bit, each the running sum of that bit across all inserted
            // keys.
            _weights = new long[NumberOfRoutingBits];
            _keys = new HashSet<ConsensusKey>();
            _version = 0;
        }

        /// <summary>
        /// Inserts a new consensus key in the urn.
        /// </summary>
        /// <param name="key"></param>
        public bool Insert(ConsensusKey key)
        {
            lock (_syncroot)
            {
                // Duplicate inserts return false and leave the weights unchanged, so each key
                // contributes once.
                if (_keys.Add(key))
                {
                    Apply(1, key);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Deletes an existing consensus key from the urn.
        /// </summary>
        /// <param name="key"></param>
        public bool Delete(ConsensusKey key)
        {
            lock (_syncroot)
            {
                if (_keys.Remove(key))
                {
                    Apply(-1, key);
                    return true;
                }
                return false;
            }
        }

        public int Count => GetCount();
        private int GetCount()
        {
            lock (_syncroot)
            {
                return _keys.Count;
            }
        }

        /// <summary>
        /// Gets the keys on the urn.
        /// </summary>
        public IEnumerable<ConsensusKey> Keys => GetKeys();
        private IEnumerable<ConsensusKey> GetKeys()
        {
            lock (_syncroot)
            {
                return _keys.ToList();
            }
        }

        /// <summary>
        /// Applies ternary operation by the specified factor to the urn.
        /// </summary>
        /// <param name="factor"></param>
        /// <param name="key"></param>
        private void Apply(int factor, ConsensusKey key)
        {
            for (int i = 0; i < NumberOfRoutingBits; i++)
            {
                // Adding with factor 1 and subtracting with -1 makes Delete the exact inverse of
                // Insert, keeping the weights equal to the sum over the current keys.
                _weights[i] = _weights[i] + factor * key.Bits[i]; // ternary
            }
            _version++;
            // Clearing the cached vector forces the next Routing read to rebuild from the new
            // weights and version.
            _vector = null;
        }

        /// <summary>
        /// Ensures the correctness of the routing vector.
        /// </summary>
        /// <returns></returns>
        private RoutingVector ValidateVector()
        {
            lock (_syncroot)
            {
                if (_vector == null)
                {
                    // The weights are copied so later inserts or deletes do not alter a vector
                    // already handed out.
                    _vector = new RoutingVector(_version, _keys.Count, _weights.ToArray());
                }
                return _vector;
            }
        }

        /// <summary>
        /// Gets the current urn routing vector previously validated. 
        /// </summary>
        public RoutingVector Routing => ValidateVector();

        /// <summary>
        /// Gets or sets the current urn version.
        /// </summary>
        public long Version
        {
            get
            {
                return _version;
            }
            set
            {
                SetVersion(value);
            }
        }

        private void SetVersion(long value)
        {
            lock (_syncroot)
            {
                // The version only moves forward; an equal value is accepted silently.
                if (_version <= value)
                {
                    _version = value;
                    return; // ok
                }

                // Setting zero is treated as a reset request and ignored without a warning.
                if (value != 0) // else ok
                {
                    Log.Warning("W5211-02: attempt to set urn version to a lower value (" + _version + "," + value + "), ignored.");
                }
            }
        }

        public const int NumberOfRoutingBits = 256;

        private readonly object _syncroot = new object();

        private readonly HashSet<ConsensusKey> _keys;
        private RoutingVector _vector;
        private long[] _weights;
        private long _version;
    }
}
