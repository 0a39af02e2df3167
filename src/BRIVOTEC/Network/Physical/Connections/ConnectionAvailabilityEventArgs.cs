/*
 * Carries a snapshot of a connection monitor's address and availability, copied when the arguments
 * are created so later monitor changes do not alter them.
 */
using System;

namespace BRIVOTEC.Network.Physical.Connections
{
    internal class ConnectionAvailabilityEventArgs : EventArgs
    {
        public ConnectionAvailabilityEventArgs  (ConnectionMonitor monitor) { Address = monitor.Address; IsAvailable = monitor.IsAvailable; }
        public NetworkAddress                   Address                     { get; }
        public bool                             IsAvailable                 { get; }
    }
}
