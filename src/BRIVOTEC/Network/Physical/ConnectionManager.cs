/*
 * Tracks connectors per remote address, with each address owning one ConnectionMonitor that is
 * created on first registration. Lookups go through GetEntry under a lock on the dictionary, and
 * monitor state changes are re-raised through AvailabilityChanged to subscribers.
 */
using System.Collections.Generic;
using System.Linq;
using Common;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Physical.Connections;
using BRIVOTEC.Network.Physical.Elements;

namespace BRIVOTEC.Network.Physical
{
	/// <summary>
	/// This singleton keeps track of all connections (in the form of IConnector objects).
	/// </summary>
	internal class ConnectionManager: IConnectionManager
	{
		public event ConnectionAvailabilityEventHandler AvailabilityChanged {
			add {
				lock (_syncroot) {
					_avchanged += value;
				}
			}

			remove {
				lock (_syncroot) {
					_avchanged -= value;
				}
			}
		}

		public bool IsConnectionPending => 0 < _pending.Count;
		public IEnumerable<IConnector> Connectors => GetConnectors();

		private readonly object _syncroot = new();
		private readonly Dictionary<NetworkAddress, ConnectionMonitor> _entries;

		private ConnectionAvailabilityEventHandler _avchanged;

		private readonly HashSet<IConnector> _pending;

		public ConnectionManager()
		{
			_entries = new Dictionary<NetworkAddress, ConnectionMonitor>();
			_pending = new HashSet<IConnector>();
		}

		public void Register(IConnector connector)
		{
			// Connectors with no remote address are ignored, since the dictionary is keyed by that
			// address.
			if (connector.RemoteAddress != null) {
				GetEntry(connector.RemoteAddress, true).ReportConnector(connector);
			}
		}

		public IConnector Select(NetworkAddress address)
		{
			IConnector selected = null;
			// An unknown address returns null, and no monitor is created for it.
			var entry = GetEntry(address, false);

			if (entry != null) {
				selected = entry.SelectedConnector;
			}

			return selected;
		}

		public IEnumerable<AdapterData> QueryPublicationEndpoints()
		{
			IEnumerable<AdapterData> ret;

			lock (_entries) {
				// ToList evaluates the query inside the lock and returns a snapshot.
				ret = _entries.Values.Where(c => c.IsAvailable).SelectMany(e => e.QueryPublicationEndpoints()).ToList();
			}

			return ret;
		}

		private ConnectionMonitor GetEntry(NetworkAddress address, bool createif)
		{
			ConnectionMonitor ret;

			lock (_entries) {
				// The non-short-circuit & always runs TryGetValue, and when the address is missing
				// and createif is false, ret stays null.
				if (!_entries.TryGetValue(address, out ret) & createif) {
					ret = new ConnectionMonitor(address);
					ret.StateChanged += OnMonitorStateChanged;
					_entries.Add(address, ret);
				}
			}

			return ret;
		}

		private void OnMonitorStateChanged(object sender, ConnectionAvailabilityEventArgs args)
		{
			ConnectionAvailabilityEventHandler eh;

			lock (_syncroot) {
				// The handler is copied under the lock and invoked outside it, so subscribers run
				// without holding _syncroot.
				eh = _avchanged;
			}

			eh?.Invoke(sender, args);
		}

		private IEnumerable<IConnector> GetConnectors()
		{
			// A set merges connectors seen both as pending and under a monitor, so each appears
			// once.
			var ret = new HashSet<IConnector>();

			lock (_pending) {
				foreach (var conn in _pending) {
					ret.Add(conn);
				}
			}

			lock (_entries) {
				foreach (var conn in _entries.Values.SelectMany(e => e.Connectors)) {
					ret.Add(conn);
				}
			}

			return ret;
		}
	}
}
