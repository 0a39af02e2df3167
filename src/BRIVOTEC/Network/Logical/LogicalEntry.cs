/*
 * Tracks one destination address in a NetworkRoutingTable, with its candidate routes and a lazily
 * chosen best route. Route and adapter changes go through LogicalRouteCollection. Whenever one
 * succeeds, the cached best route is discarded and the table is told via Report. The best route is
 * the first route in the collection's key order whose adapter is the local address or one the
 * table reports available. It is computed on the first read after each invalidation. A destination
 * without a usable route counts as expired 30 seconds after its last modification.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using BRIVOTEC.Security;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Diagnostics;
using Common;

namespace BRIVOTEC.Network.Logical
{
    internal class LogicalEntry
        : ILogicalDestination
    {
        /// <summary>
        /// Replaced by InvalidateBestRoute; selection runs only when BestRoute is next read, so
        /// adapter availability is sampled at that read rather than when the cache was invalidated.
        /// </summary>
        private Lazy<ILogicalRoute> _bestroute;

        public ILogicalRoute BestRoute => _bestroute.Value;
        public NetworkAddress DestinationAddress
        {
            get;
        }

        public DateTime Expires
        {
            get;
            private set;
        }

        public bool IsAvailable => BestRoute != null;
        /// <summary>
        /// An entry with a usable route never expires; one without expires once Expires has passed,
        /// e.g. modified at time t with no route, expired from t plus 30 seconds.
        /// </summary>
        public bool IsExpired { get { return !IsAvailable && Expires < DateTime.UtcNow; } }
        /// <summary>
        /// Reference comparison, so only the very same NetworkAddress object as the table's local
        /// address counts as loopback.
        /// </summary>
        public bool IsLocalLoopback => ReferenceEquals(LocalAddress, DestinationAddress);
        public DateTime LastModified
        {
            get;
            private set;
        }
        public NetworkAddress LocalAddress => Table.LocalAddress;
        /// <summary>
        /// -1 stands for no available route.
        /// </summary>
        public int Metric => BestRoute?.Metric ?? -1;
        public LogicalRouteCollection Routes
        {
            get;
        }
        public IEnumerable<ILogicalRoute> AllRoutes => Routes.Routes;
        protected NetworkRoutingTable Table { get; }

        public LogicalEntry(NetworkRoutingTable table, NetworkAddress address)
        {
            Table = table ?? throw new ArgumentNullException();
            DestinationAddress = address??throw new ArgumentNullException();
            LastModified = TimestampFactory.GetNextTimestamp();
            Routes = new LogicalRouteCollection(this);
            Expires = LastModified.AddSeconds(30);
            // Primes the lazy cache so BestRoute works at once; the table is not notified during
            // construction.
            InvalidateBestRoute();
        }

        protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(NetworkMessageTraceFlag));
        protected bool ShowData => false;
        protected bool ShowRoutes => ClassTrace.IsTraceEnabled(typeof(NetworkRoutingTraceFlag));

        public override string ToString()
        {
            return GetType().Name + "(" + DestinationAddress?.ToString() + ")";
        }

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Trace(condition, LogSeverity.debug, message, data);
            }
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

        public bool AddRoute(ILogicalRoute route)
        {
            bool result;
            // Assignment inside the condition: result is whether the collection accepted the
            // route; a refused or duplicate-key route leaves timestamps, cache and table
            // untouched.
            if (result = Routes.InsertRoute(route))
            {
                Trace(ShowRoutes, "R3966-05: destination " + DestinationAddress?.ToString() + " route [" + route + "] added (" + route.Metric + ")");
                SetModified();
            }
            return result;
        }

        public bool RemoveRoute(ILogicalRoute route)
        {
            bool result;
            // Removal is by key, so another instance with the same key removes the stored route.
            if (result = Routes.RemoveRoute(route.GetKey()))
            {
                Trace(ShowRoutes, "R3968-07: destination " + DestinationAddress?.ToString() + " route [" + route + "] removed.");
                SetModified();
            }
            return result;
        }

        public bool SetAdapterStatus(NetworkAddress address, bool available)
        {
            bool result;

            // Adapter changes do not call SetModified, so LastModified and Expires stay as they
            // were; only the best route is reselected and the table informed.
            if (available)
            {
                // AddAdapter adds nothing; true only means some stored route already uses this
                // adapter and reselection may now pick it.
                if (result = Routes.AddAdapter(address))
                {
                    Trace(ShowRoutes, "R3968-07: A++++ (" + DestinationAddress?.ToString() + ") adapter " + address + " added.");
                }
            }
            else
            {
                if (result = Routes.RemoveAdapter(address))
                {
                    Trace(ShowRoutes, "R3968-07: A---- (" + DestinationAddress?.ToString() + ") adapter " + address + " removed.");
                }
            }

            if (result)
            {
                InvalidateBestRoute();
                Report();
            }
            return result;
        }

        private void InvalidateBestRoute()
        {
            _bestroute = new Lazy<ILogicalRoute>(ValidateBestRoute);
        }

        private ILogicalRoute ValidateBestRoute()
        {
            return Routes.GetRoute<ILogicalRoute>(IsRouteAvailable);
        }
        private bool IsRouteAvailable(ILogicalRoute route)
        {
            // A route through the local address is always usable; any other depends on the table's
            // view of its adapter.
            return route.AdapterAddress == LocalAddress || Table.IsAdapterAvailable(route.AdapterAddress);
        }
        private void SetModified()
        {
            LastModified = TimestampFactory.GetNextTimestamp();
            // Each modification pushes expiry 30 seconds past the new timestamp.
            Expires = LastModified.AddSeconds(30);
            InvalidateBestRoute();
            Report();
        }

        private void Report()
        {
            Table.Report(this);
        }
    }
}
