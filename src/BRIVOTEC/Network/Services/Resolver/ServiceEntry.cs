/*
 * Records one service address and the adapters it is reachable through, each with its own expiry,
 * and derives the service's expiry as the latest adapter expiry. Every access to the adapter map
 * is made under a lock on that map.
 */
using BRIVOTEC.Network.Physical.Elements;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Network.Services.Resolver
{
    internal class ServiceEntry
    {
        public ServiceEntry(NetworkAddress address)
        {
            ServiceAddress = address ?? throw new ArgumentNullException(nameof(address));

            _adapters = new Dictionary<NetworkAddress, ServiceAdapterEntry>();
        }

        //

        public NetworkAddress ServiceAddress { get; }

        public IEnumerable<NetworkAddress> AdapterAddresses
        {
            get
            {
                lock (_adapters)
                {
                    // Returns a copied key list, so callers can enumerate after the lock is
                    // released.
                    return _adapters.Keys.ToList();
                }
            }
        }

        public DateTime ExpirationTime { get; private set; }

        private Dictionary<NetworkAddress, ServiceAdapterEntry> _adapters;

        public bool AddAdapter(NetworkAddress address, DateTime expires)
        {
            bool updated = false;

            lock (_adapters)
            {
                if (!_adapters.TryGetValue(address, out var entry))
                {
                    entry = new ServiceAdapterEntry(address);

                    _adapters.Add(address, entry);

                    // A newly added adapter counts as an update even when its expiry then does not
                    // change.
                    updated = true;
                }

                updated |= entry.SetExpirationTime(expires);

                if (updated)
                {
                    // Recomputed only when something changed; adapters expiring at now+30 s and
                    // now+90 s give the service now+90 s.
                    ExpirationTime = _adapters.Values.Max(e => e.ExpirationTime);
                }
            }

            return updated;
        }

        public IEnumerable<ServiceAdapterEntry> GetAdapterEntries(ServiceAdapterState filter)
        {
            lock (_adapters)
            {
                // Materialised inside the lock, so the returned list is a snapshot that later
                // changes do not affect.
                return _adapters.Values.Where(e => e.State == filter).ToList();
            }
        }
    }
}
