/*
 * Wraps performance events for a session. Every key gets a fixed prefix. When monitoring is
 * disabled, creation returns null and the other helpers accept null, so callers need no checks.
 */
using System.Linq;
using System.Net.Sockets;


using Common.Statistics;

using Communication.Diagnostics;
using Communication.Server.HTTP.Abstract;


namespace Communication.Server.HTTP.Implementation.Context
{ 
    public abstract partial class HttpContext000Abstract
    {
        #region Performance Events

        private const string PerformanceEventPrefix = @"Server.HTTP.Session.";


        protected PerformanceEvent CreatePerformanceEvent(params string[] keys)
        {
            PerformanceEvent perfevent = null;
            if (!DisablePerformanceMonitoring)
            {
                // Example: the key "Receive" becomes "Server.HTTP.Session.Receive".
                keys = keys.Select((k) => PerformanceEventPrefix + k).ToArray();

                perfevent = new PerformanceEvent(keys);
                perfevent.NumberOfEvents = 1;
            }

            return perfevent;
        }

        protected PerformanceEvent ClearPerformanceEvent(PerformanceEvent perfevent)
        {
            perfevent?.Dispose();
            // Returning null lets a caller write pe = ClearPerformanceEvent(pe), which drops its
            // handle in the same step as disposing it.
            return null;
        }

        protected void PerformanceEventAddKey(PerformanceEvent perfevent, string key)
        {
            perfevent?.AddEventKey(PerformanceEventPrefix + key);
        }

        #endregion
    }
}
