/*
 * Accumulates, for one adapter address, the set of physical endpoint strings learned from
 * publications, and rebuilds an AdapterData from that set for lookups.
 */
using BRIVOTEC.Network.Physical.Elements;
using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Network.Services.Resolver
{
    internal class AdapterEntry
    {
        public NetworkAddress AdapterAddress { get; }

        public HashSet<string> Endpoints { get; }

        //

        public AdapterEntry(NetworkAddress address)
        {
            AdapterAddress = address;

            Endpoints = new HashSet<string>();
        }

        //

        public bool AddEndpoint(string uri)
        {
            return Endpoints.Add(uri);
        }

        public bool Apply(AdapterData ad)
        {
            bool updated = false;

            // A null AdapterData or a null endpoint list counts as empty; the result is true if
            // any string was new, so merging [a, b] into {a} returns true and merging [a] again
            // returns false.
            foreach (var endpoint in ad?.PhysicalEndpoints ?? Enumerable.Empty<string>())
            {
                updated |= AddEndpoint(endpoint);
            }

            return updated;
        }

        public AdapterData GetBinding()
        {
            return new AdapterData
            {
                AdapterAddress = AdapterAddress,
                PhysicalEndpoints = Endpoints.ToList()
            };
        }
    }
}
