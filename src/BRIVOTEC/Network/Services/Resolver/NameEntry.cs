/*
 * Holds the service addresses registered under one service name; adding or removing reports
 * whether the set really changed, so duplicate additions return false.
 */
using System.Collections;
using System.Collections.Generic;

namespace BRIVOTEC.Network.Services.Resolver
{
    internal class NameEntry
    {
        private readonly HashSet<NetworkAddress> _entries;

        public string ServiceName { get; }

        public IEnumerable<NetworkAddress> ServiceAddresses => _entries;

        //

        public NameEntry(string sname)
        {
            ServiceName = sname;

            _entries = new HashSet<NetworkAddress>();
        }

        //

        public bool AddService(NetworkAddress address)
        {
            return _entries.Add(address);
        }

        public bool RemoveService(NetworkAddress address)
        {
            return _entries.Remove(address);
        }
    }
}
