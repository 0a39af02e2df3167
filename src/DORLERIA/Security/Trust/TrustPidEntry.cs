using DORLERIA.Publications;
using Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORLERIA.Security.Trust
{
    /// <summary>
    /// Class providing access of the trust-information for one publication identifier, kept separately for each
    /// trust relation.
    /// </summary>
    internal class TrustPidEntry
    {
        /// <summary>
        /// The latest trust information for the PID, one pivot per trust relation. Pending 'wait tasks' are managed in the trust pivot.
        /// </summary>
        readonly Dictionary<TrustRelation, TrustPivot> _latestinfos;

        /// <summary>
        /// Provide read-only access of the owning monitor.
        /// </summary>
        public DORLERIATrustMonitor Monitor { get; }

        /// <summary>
        /// Provide read-only access of the assigned publication identifier.
        /// </summary>
        public string PID { get; }

        public TrustPidEntry(DORLERIATrustMonitor monitor, string pid)
        {
            PID = pid;
            Monitor = monitor;
            _latestinfos = new Dictionary<TrustRelation, TrustPivot>();
        }

        /// <summary>
        /// Add information for the PID to the pivot of its relation. Returns true if it replaced the current information.
        /// </summary>
        public bool Add(TrustPidInfo info)
        {
            TrustRelation relation = info.Relation;

            // Information with relation Unspecified has no pivot and is rejected.
            return relation != TrustRelation.Unspecified ?
                        GetPivot(relation).Add(info) : throw new ArgumentException();
        }

        /// <summary>
        /// Access the latest information for the PID and the given relation, waiting for a monitor search if required.
        /// </summary>
        public Task<TrustPidInfo> Get(TrustRelation relation) =>
                    GetPivot(relation).GetCurrent();
        
        /// <summary>
        /// Try access the latest information for the PID and the given relation. Returns null, if no such information exists.
        /// </summary>
        public TrustPidInfo TryGet(TrustRelation relation) =>
                    GetPivot(relation).TryGetCurrent();

        /// <summary>
        /// Get or create the pivot element for the given relation.
        /// </summary>
        /// <param name="relation"></param>
        private TrustPivot GetPivot(TrustRelation relation)
        {
            TrustPivot pivot;

            // The lock makes concurrent callers for the same relation share one pivot, so they
            // also share one pending search.
            lock (_latestinfos)
            {
                if (!_latestinfos.TryGetValue(relation, out pivot))
                {
                    pivot = new TrustPivot(this, relation);

                    _latestinfos[relation] = pivot;
                }
            }
            return pivot;
        }
    }
}
