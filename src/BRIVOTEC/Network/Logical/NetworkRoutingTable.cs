using System;
using System.Collections.Generic;
using System.Linq;

using Common;


namespace BRIVOTEC.Network.Logical
{
    /// <summary>
    /// Represents the routing entries for a given node.
    /// A node has a single address but can have multiple
    /// adapters to other segments.
    /// </summary>
    internal class NetworkRoutingTable
    {
        /// <summary>
        /// The table is keyed by NetworkAddress, so lookups depend on that type's equality and
        /// hashing.
        /// </summary>
        private readonly Dictionary<NetworkAddress, LogicalEntry> _entries;
        private readonly HashSet<NetworkAddress> _adaptersavailable;


        public NetworkAddress LocalAddress { get; }


        public event EventHandler Reported = null;


        public IEnumerable<LogicalEntry> Entries
        {
            get => GetEntries();
        }


        public NetworkRoutingTable(NetworkAddress localaddress)
        {
            // A table without a local address is rejected at construction.
            LocalAddress = localaddress ?? throw new ArgumentNullException("localaddress");

            _entries = new Dictionary<NetworkAddress, LogicalEntry>();
            _adaptersavailable = new HashSet<NetworkAddress>();
        }


        public override string ToString()
        {
            return "NRT(" + LocalAddress?.ToString() + ")";
        }

        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity)
                   .WithHeader("[{0,-30}] {1}", this, message)
                   .WithData(data)
                   .Submit();
            }
        }


        // The following operations are uesed by a network node
        // to manage its routing table of logical and physical network routes.

        #region Routing Table Operations

        /// <summary>
        /// Retrieves the entry for the <see cref="NetworkAddress"/> given, 
        /// optionally creating a new entry if one doesn't already exist.
        /// </summary>
        /// <param name="address">The <see cref="NetworkAddress"/> to retrieve.</param>
        /// <param name="createif">Set to <see langword="true"/> to create a new entry if one already doesn't exist.</param>
        /// <returns>It returns the <see cref="LogicalEntry"/> requested (or null if not found).</returns>
        public LogicalEntry GetEntry(NetworkAddress address, bool createif)
        {
            LogicalEntry entry;

            lock (_entries)
            {
                // Create the entry, if requested

                if (!_entries.TryGetValue(address, out entry) && createif)
                {
                    entry = new LogicalEntry(this, address);
                    _entries.Add(address, entry);
                }
            }

            // Null when the address is unknown and createif is false.
            return entry;
        }

        /// <summary>
        /// Reads() the first match of entries that were modified 
        /// since the time given after applying an optional filtering
        /// functor to match entries. The number of entries is limited
        /// to the maximum record count allowed.
        /// </summary>
        /// <param name="notbefore">Modification time to use for query.</param>
        /// <param name="recordcountlimit">Maximum number of entries to enumerate.</param>
        /// <param name="filter">Optional filtering function to query.</param>
        /// <returns>It returns the matching entries ordered by modification time.</returns>
        public IEnumerable<LogicalEntry> ReadEntries(DateTime notbefore, int recordcountlimit = int.MaxValue, Func<LogicalEntry, bool> filter = null)
        {
            Func<LogicalEntry, bool> predicate = filter ?? (_ => { return true; });
            IEnumerable<LogicalEntry> select;

            lock (_entries)
            {
                // The filter runs while the table lock is held, so it should not block.
                select = _entries.Values
                           .Where(predicate)
                           .Where(e => notbefore < e.LastModified)
                           .OrderBy(e => e.LastModified)
                           .Take(recordcountlimit)
                           .ToList();
            }

            return select;
        }

        /// <summary>
        /// Returns true when the adapter with this network address is active.
        /// </summary>
        /// <param name="address">LNA of the adapter.</param>
        /// <returns>It returns the current operational status, false implies uknown.</returns>
        public bool IsAdapterAvailable(NetworkAddress address)
        {
            lock (_adaptersavailable)
            {
                return _adaptersavailable.Contains(address);
            }
        }

        /// <summary>
        /// Sets the adapter availability and updates all entries when it changes.
        /// </summary>
        /// <param name="address">LNA of the adapter.</param>
        /// <param name="available">Set to true when the adapter is available.</param>
        /// <returns>It returns a flag indicating whether the binding was modified from its prior state.</returns>
        public bool SetAdapterStatus(NetworkAddress address, bool available)
        {
            bool modified;

            // The locks are taken in the order _entries, then _adaptersavailable. Any code that
            // takes both must use the same order or it can deadlock.
            lock (_entries)
            {
                lock (_adaptersavailable)
                {
                    // HashSet Add and Remove return false when nothing changes, so entries are
                    // only touched on a real transition.
                    if (available && _adaptersavailable.Add(address))
                    {
                        modified = true;
                    }
                    else if (!available && _adaptersavailable.Remove(address))
                    {
                        modified = true;
                    }
                    else
                    {
                        modified = false;
                    }
                }

                if (modified)
                {
                    // Runs with _entries still locked, so GetEntry cannot add an entry partway
                    // through the update.
                    foreach (LogicalEntry le in _entries.Values)
                    {
                        le.SetAdapterStatus(address, available);
                    }
                }
            }

            return modified;
        }
        
        /// <summary>
        /// Signals the subscriber of the Reported event specifying
        /// the actual subject involved.
        /// </summary>
        public void Report(object subject)
        {
            // The subject is passed as the sender and the event args are null. Handlers run on the
            // caller's thread.
            Reported?.Invoke(subject, null);
        }

        /// <summary>
        /// Removes expired entries from the table.
        /// </summary>
        public void ExpireRoutes()
        {
            lock (_entries)
            {
                // Keys are collected first because removing from the dictionary while enumerating
                // Values would throw.
                List<NetworkAddress> expiredlist = _entries.Values
                        .Where(p => p.IsExpired)
                        .Select(p => p.DestinationAddress)
                        .ToList();

                foreach (NetworkAddress key in expiredlist)
                {
                    // Remove from table

                    _entries.Remove(key);
                }
            }
        }


        private IEnumerable<LogicalEntry> GetEntries()
        {
            IEnumerable<LogicalEntry> result;

            lock (_entries)
            {
                // Returns a copy, so callers can enumerate it without holding the lock.
                result = _entries.Values.ToList();
            }

            return result;
        }

        #endregion
    }
}
