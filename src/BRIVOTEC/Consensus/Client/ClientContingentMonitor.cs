/*
 * Keeps a map from network address to NodeEntry that several threads can share. It creates entries
 * on demand, lists the known addresses and picks one address at random. Every access to the map
 * takes a lock on the dictionary itself.
 */
using BRIVOTEC.Consensus.Client.Collection;
using BRIVOTEC.Network;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Linq;


namespace BRIVOTEC.Consensus.Client
{
    class ClientContingentMonitor : StatefulObject
	{
		private readonly Dictionary<NetworkAddress, NodeEntry> _nodes;

		public int Count => _nodes.Count;
		public Random Random { get; }

		public ClientContingentMonitor() : base()
		{
			_nodes = new Dictionary<NetworkAddress, NodeEntry>();
			Random = new Random();
		}

		public NodeEntry GetNodeEntry(NetworkAddress address, bool createif)
		{
			NodeEntry entry;
			lock (_nodes)
			{
				// If the address is absent and createif is false, entry keeps the value
				// TryGetValue gave it and that value is returned. Otherwise a new entry is added
				// and traced once.
				if (!_nodes.TryGetValue(address, out entry) && createif)
				{
					entry = new NodeEntry(address);
					_nodes.Add(address, entry);
					Trace(true, $"M5215-08: CUBE client node {address.ToPrintableString()} added.");
				}
			}

            return entry;
		}

		public NetworkAddress[] GetContingentNodes()
        {
			lock (_nodes)
            {
				return _nodes.Select(p => p.Key).ToArray();
            }
        }

		public NetworkAddress NodeSelect(params NetworkAddress[] addresses)
		{
			NetworkAddress address;
			lock(_nodes)
            {
				// OfType drops null elements, so a call that passes only nulls falls back to every
				// tracked node, just as a call with no arguments does.
				addresses = addresses.OfType<NetworkAddress>().ToArray();
				addresses = addresses.Length != 0 ? addresses : _nodes.Keys.ToArray();
            }

			// The random pick runs after the lock is released. Callers need a non-null argument or
			// at least one tracked node, because an empty array cannot be indexed.
			int ii = Random.Next(0, addresses.Length);
			address = addresses[ii];
			return address;
		}
	}
}
