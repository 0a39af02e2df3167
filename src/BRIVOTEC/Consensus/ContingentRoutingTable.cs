/*
 * Holds one routing vector per network address and serves route lookups and score-ranked
 * candidates for a consensus key. Every access locks the route dictionary itself. The enumerating
 * members copy results into lists inside the lock, so callers iterate a snapshot that later
 * updates do not change. An update is accepted only for an unknown address or a strictly higher
 * version.
 */
using static Common.Log;
using static BRIVOTEC.Consensus.ConsensusCycleOperations;
using static BRIVOTEC.Network.NetworkAddressExtensions;

using System;
using System.Collections.Generic;
using System.Linq;

using Common;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Abstract;

namespace BRIVOTEC.Consensus
{
    class ContingentRoutingTable : IContingentRoutingTable
    {
        readonly Dictionary<BRIVOTEC.Network.NetworkAddress, RoutingVector> _routes;

        public ContingentRoutingTable()
        {
            _routes = new Dictionary<BRIVOTEC.Network.NetworkAddress, RoutingVector>();
        }

        // Temporary ownership tag name.
        public string Tag;

        public IEnumerable<BRIVOTEC.Network.NetworkAddress> Addresses => GetAddresses();

        public IEnumerable<RoutingRecord> AllRoutes => GetAllRoutes();

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(ContingentRoutingTable));

        public int NumberOfRoutes => _routes.Count;

        public override string ToString()
        {
            return "CURT(" + this.Tag + ")";
        }

        void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(LogSeverity.network).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        public bool UpdateRoute(BRIVOTEC.Network.NetworkAddress address, RoutingVector route)
        {
            // Detect route table changes, accepting
            // new routes and updates by newer version.

            var changed = false;

            lock (_routes)
            {
                var existing = _routes.TryGetValue(address, out var value);
                // Example: with stored version 3, an incoming version 4 replaces the vector, while
                // an incoming 3 or lower leaves it untouched and the method returns false.
                var versioned = existing ? value.Version < route.Version : false;
                if (!existing | versioned)
                {
                    _routes[address] = route;
                    changed = true;
                    // "inserted" is logged exactly when the address was not present, since
                    // versioned is false in that case.
                    Trace(Verbose, "M4735-14: CRT route " + address.ToPrintableString() + " " + (!versioned ? "inserted" : "updated") + " " + String.Format("[{0,4}:{1,4}]", route.Version, route.Quotient) + ", now " + _routes.Count + " routes.", Log.GetStackTrace());
                }
            }
            return changed;
        }

        /// <summary>
        /// Each route is scored against the key under the lock, and sorting happens after the lock
        /// is released. Equal scores keep their enumeration order because OrderByDescending is
        /// stable.
        /// </summary>
        public IEnumerable<Candidate> GetCandidates(ConsensusKey key)
        {
            // Sort the candidates, highest scores
            // first.

            var candidates = new List<Candidate>();

            lock (_routes)
            {
                // Compute candidate scores.

                foreach (var kvp in _routes)
                {
                    candidates.Add(GetCandidate(kvp.Key, kvp.Value, key));
                }
            }

            // Sort, delegating if for sort.

            candidates = candidates.OrderByDescending(e => e.Score).ToList();

            return candidates;
        }

        public RoutingVector GetRoute(BRIVOTEC.Network.NetworkAddress address)
        {
            // Return matched node record from (Address, Route) table.

            RoutingVector route;
            lock (_routes)
            {
                // For an unknown address TryGetValue leaves route at its default, which is what
                // the caller receives.
                _routes.TryGetValue(address, out route);
            }
            return route;
        }

        /// <summary>
        /// Enumerates routing table Addresses.
        /// </summary>
        IEnumerable<BRIVOTEC.Network.NetworkAddress> GetAddresses()
        {
            lock (_routes)
            {
                // The keys are copied inside the lock; returning the live key collection would let
                // callers enumerate it while another thread modifies the dictionary.
                return _routes.Keys.ToList();
            }
        }

        IEnumerable<RoutingRecord> GetAllRoutes()
        {
            lock (_routes)
            {
                return _routes.Select(r => new RoutingRecord { Address = r.Key, Routing = r.Value }).ToList();
            }
        }
    }
}
