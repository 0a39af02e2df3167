/*
 * Holds the routes of one LogicalEntry in a SortedList keyed by each route's GetKey string, and
 * every member that touches the list locks on it. Insertion is filtered by ShouldHonourRoute, and
 * the first route stored under a key keeps it. Reads return copies, or the first match in key
 * order, which is how LogicalEntry picks its best route. Adapter removal drops every route through
 * that adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Network.Abstract;

namespace BRIVOTEC.Network.Logical
{
    internal class LogicalRouteCollection
    {
        /// <summary>
        /// Ordered by key, not by metric, so "first" anywhere in this class means the smallest key.
        /// </summary>
        private readonly SortedList<string, ILogicalRoute> _routes;
        protected LogicalEntry Entry
        {
            get;
        }
        public NetworkAddress LocalAddress => Entry.LocalAddress;
        public IEnumerable<ILogicalRoute> Routes => GetRoutes();

        public LogicalRouteCollection(LogicalEntry entry)
        {
            Entry = entry ?? throw new ArgumentNullException(nameof(entry));
            _routes = new SortedList<string, ILogicalRoute>();
        }

        public bool InsertRoute(ILogicalRoute route)
        {
            string key;
            bool result = false;
            if (ShouldHonourRoute(route))
            {
                key = route.GetKey();
                lock (_routes)
                {
                    // An existing key is never replaced, even by a route with a lower metric.
                    if (!_routes.TryGetValue(key, out ILogicalRoute oldroute))
                    {
                        _routes.Add(key, route);
                        result = true;
                    }
                }
            }
            return result;
        }

        public bool RemoveRoute(string key)
        {
            bool result;
            lock (_routes)
            {
                result = _routes.Remove(key);
            }
            return result;
        }

        /// <summary>
        /// Changes nothing; it only reports whether any stored route uses that adapter.
        /// </summary>
        public bool AddAdapter(NetworkAddress address)
        {
            bool result = false;

            lock (_routes)
            {
                foreach (KeyValuePair<string, ILogicalRoute> pair in _routes)
                {
                    if (pair.Value.AdapterAddress == address)
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }
        public bool RemoveAdapter(NetworkAddress address)
        {
            bool result = false;
            List<string> removenow = null;
            lock (_routes)
            {
                foreach (KeyValuePair<string, ILogicalRoute> pair in _routes)
                {
                    if (pair.Value.AdapterAddress == address)
                    {
                        // Keys are gathered first and removed after the loop, since changing the
                        // SortedList during enumeration would invalidate the enumerator.
                        removenow = removenow ?? new List<string>();
                        removenow.Add(pair.Value.GetKey());
                    }
                }
                if (removenow != null)
                {
                    foreach (string key in removenow)
                    {
                        // True if at least one key was removed.
                        result |= _routes.Remove(key);
                    }
                }
            }
            return result;
        }

        public T GetRoute<T>(Func<T, bool> condition = null)
        {
            // A null condition accepts any route.
            condition = condition ?? ((c) => { return true; });
            T route;
            lock (_routes)
            {
                // Skips routes that are not T, then returns the first in key order that meets the
                // condition, or default(T) when none does.
                route = _routes.Values.OfType<T>().Where(condition).FirstOrDefault();
            }
            return route;
        }

        private IEnumerable<ILogicalRoute> GetRoutes()
        {
            lock (_routes)
            {
                return _routes.Values.ToList();
            }
        }
        private int GetMinimumMetric()
        {
            int result;
            lock (_routes)
            {
                // Metric of the smallest-key route, not the lowest metric; an empty list gives
                // int.MaxValue, so the zero check below lets the first route in.
                result = _routes.Values.FirstOrDefault()?.Metric ?? int.MaxValue;
            }
            return result;
        }

        private bool ShouldHonourRoute(ILogicalRoute route)
        {
            bool result = true;
            // Positive-metric routes are refused for a loopback destination or when they use the
            // local address; otherwise any route is refused once the first stored route has metric
            // 0, such as a LocalNodeRoute.
            if (Entry.IsLocalLoopback && 0 < route.Metric)
            {
                result = false;
            }
            else if (route.AdapterAddress == LocalAddress && 0 < route.Metric)
            {
                result = false;
            }
            else if (route.AdapterAddress == LocalAddress && 0 < route.Metric)
            {
                result = false;
            }
            else
            {
                int metric = GetMinimumMetric();
                if (metric == 0)
                {
                    result = false;
                }
            }
            return result;
        }
    }
}
