/*
 * Tracks the set of connectors that reach one network address and picks one currently connected
 * connector to use. Callers report a connector whenever it may have changed. Open connectors are
 * added, closed ones are removed, and the selection is recomputed under the set's lock.
 * StateChanged fires only when the address moves between having and lacking a selected connector,
 * and it is raised after the lock is released. QueryPublicationEndpoints merges the physical
 * endpoints advertised by connected connectors into at most one AdapterData for the address.
 */
using BRIVOTEC.Converters;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Physical.Elements;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Network.Physical.Connections
{
    internal class ConnectionMonitor
    {
        public ConnectionMonitor(NetworkAddress address)
        {
            Address = address ?? throw new ArgumentNullException(nameof(address));

            _connectors = new HashSet<IConnector>();
        }

        public override string                                      ToString()                          => GetType().Name + "(" + Address + ")";

        /// <summary>
        /// Raised only when availability flips, with a snapshot of the address and the new
        /// availability.
        /// </summary>
        public event ConnectionAvailabilityEventHandler             StateChanged                        ;

        public NetworkAddress                                       Address                             { get; }
        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while other threads
        /// report connectors.
        /// </summary>
        public IEnumerable<IConnector>                              Connectors                          { get { lock (_connectors) return _connectors.ToList(); } }
        public bool                                                 IsAvailable                         => SelectedConnector != null;
        /// <summary>
        /// Set only in Recompute; null means the address is unavailable.
        /// </summary>
        public IConnector?                                          SelectedConnector                   { get; private set; }

        protected bool                                              Verbose                             => ClassTrace.IsTraceEnabled(typeof(ConnectionMonitorTraceFlag));
        protected bool                                              ShowStateChange                     => false;

        protected void                                              Trace(string message)               => Trace(Verbose,message);
        /// <summary>
        /// Logs at network severity only when the condition holds; Verbose ties this to the
        /// connection monitor trace flag.
        /// </summary>
        protected void                                              Trace(bool condition, string message) { if (condition) Log.Create(LogSeverity.network).WithHeader("[{0,-30}] {1}",this,message).Submit(); }

        /// <summary>
        /// A report for an open connector always triggers a recompute, even when the connector is
        /// already in the set, because its connected state may have changed. A closed connector
        /// triggers a recompute only if it was in the set, so unknown closed connectors are
        /// ignored.
        /// </summary>
        public void ReportConnector                                 (IConnector connector) { var trigger = false; var statechange = false; lock (_connectors) {
            if (!connector.IsClosed) {
                if (_connectors.Add(connector)) Trace("M4046-09: connector [" + connector + "] added.");
                else Trace("M4046-11: connector [" + connector +"] exists.");
                trigger = true;
            } else if (_connectors.Remove(connector)) {
                Trace("M4046-10: connector [" + connector + "] removed.");
                trigger = true;
            }
            // The change result is carried out of the lock, so StateChanged is raised without
            // holding _connectors.
            if (trigger) statechange = Recompute();
        } if (statechange) StateChanged?.Invoke(this,new ConnectionAvailabilityEventArgs(this)); }
        /// <summary>
        /// This is an iterator method, so the lock and the collection run only when the result is
        /// enumerated. For example, connected connectors advertising [a, b] and [b] yield one
        /// AdapterData for Address with endpoints a and b; if no endpoints are advertised, nothing
        /// is yielded.
        /// </summary>
        public IEnumerable<AdapterData>                             QueryPublicationEndpoints           () {
            AdapterData? adapterdata = null; lock (_connectors) {
                var collected = _connectors.Where(c => c.IsConnected).SelectMany(c => c.RemoteAdapterData?.PhysicalEndpoints ?? new List<string>()).ToList();
                if (collected.Any()) {
                    adapterdata = new();
                    adapterdata.AdapterAddress = Address;
                    // The HashSet drops endpoints that are reported by more than one connector.
                    adapterdata.PhysicalEndpoints = new HashSet<string>(collected).ToList();
                }
            }
            if (adapterdata != null) yield return adapterdata;
        }

        private readonly HashSet<IConnector>                        _connectors;

        // Recompute the selected connector after a change. Returns true if the IsAvailable property has changed.
        private bool                                                Recompute                           () {
            var isavailablecurrent = SelectedConnector != null;

            // Connectors re-enters the lock already held by ReportConnector, which Monitor allows.
            // The selection is the first connected connector in set enumeration order.
            SelectedConnector  = Connectors.Where(c => c.IsConnected).FirstOrDefault();
            if (SelectedConnector == null) Trace("W4035-01: connector unavailable.");
            else Trace("W4035-01: connector [" + SelectedConnector + "] selected.");

            // A switch from one connected connector to another returns false; only a change
            // between null and non-null counts.
            return (isavailablecurrent != IsAvailable);
        }
    }
}
