/*
 * Holds the registered DNS server entries, keyed by endpoint text, and picks the one to use.
 * AddEntry registers or updates entries. The active entry is the available entry with the lowest
 * score, where score is priority plus one minus availability. All map access locks on the map
 * itself, and entries call InvalidateEntry when their health changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Communication.Client.DNS
{
    internal class DnsServerSelector
    {
        private readonly Dictionary<String, DnsServerEntry> _map;
        private readonly List<DnsServerEntry> _list;
        private Lazy<DnsServerEntry> _activentry;

        /// <summary>
        /// Each read recomputes the choice through GetActiveEntry, so availability changes take
        /// effect at once. The result is null when no entry is available.
        /// </summary>
        public DnsServerEntry ActiveEntry
        {
            get
            {
                return GetActiveEntry();
            }
        }

        public IPEndPoint ActiveEndPoint
        {
            get
            {
                return this.ActiveEntry?.EndPoint;
            }
        }

        public IEnumerable<DnsServerEntry> Entries
        {
            get
            {
                return GetEntries();
            }
        }
        
        public Boolean HasActive
        {
            get
            {
                return this.ActiveEntry != null;
            }
        }

        public DnsServerSelector()
        {
            _map = new Dictionary<String, DnsServerEntry>();
            _list = new List<DnsServerEntry>();            
            this.ResetActiveEntry();
        }

        private void ResetActiveEntry()
        {
            _activentry = new Lazy<DnsServerEntry>(GetActiveEntry);
        }

        /// <summary>
        /// Add new DNS server entry. returns <c>true</c> if address or priority or origin changed.
        /// </summary>
        public Boolean AddEntry(IPEndPoint ep, Int32 priority, Object origin)
        {
            String key;
            DnsServerEntry entry;
            Boolean result;
            
            result = false;
            // The text form, address plus port, is the key, so the same address on two ports gives
            // two separate entries.
            key = ep.ToString();
            lock(_map)
            {
                if(!_map.TryGetValue(key, out entry))
                {
                    entry = new DnsServerEntry(this, ep, priority);
                    result = true;
                    _map.Add(key, entry);
                }
                else if(priority < entry.Priority)
                {
                    entry.Priority = priority;
                    result = true; // priority lowered
                }
                result |= entry.AddOrigin(origin);
            }
            return result;
        }

        /// <summary>
        /// Called by DnsServerEntry when availability changes.
        /// </summary>
        public void InvalidateEntry(DnsServerEntry entry)
        {
            lock(_map)
            {
                // The cached lazy value is rebuilt only when it was already computed and points at
                // a different entry than the one reporting.
                if(_activentry.IsValueCreated && _activentry.Value != entry)
                {
                    this.ResetActiveEntry(); // recalculate ActiveEntry on next invoke
                }
            }
        }

        private DnsServerEntry GetActiveEntry()
        {
            lock(_map)
            {
                // Unavailable entries are excluded first. Example: priority 1 with availability
                // 0.9 scores 1.1 and beats priority 2 with availability 1.0, which scores 2.0.
                return _map.Values.Where(e => e.IsAvailable).OrderBy(e => 0 + e.Priority + (1 - e.Availability)).FirstOrDefault();
            }
        }

        private IEnumerable<DnsServerEntry> GetEntries()
        {
            lock(_map)
            {
                // Returns a sorted copy, so callers can enumerate it without holding the lock.
                return _map.Values.OrderBy(e => e.Priority).ToList();
            }
        }
    }
}
