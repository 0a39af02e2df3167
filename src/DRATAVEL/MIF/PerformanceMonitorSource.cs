/*
 * Answers management-interface queries about the shared performance monitor. A query with no path
 * segments returns the monitor's status plus a listing of its single collection, Counters. A query
 * whose first name is Counters returns every counter sorted by event key, and any other name
 * throws NotSupportedException. Results are built synchronously and returned in a completed task.
 */
using Common;
using Common.Statistics;
using DRATAVEL.MIF.Data;
using MIF;
using MIF.Converters;
using MIF.Data;
using MIF.Data.Attributes;

namespace DRATAVEL.MIF
{
    internal class PerformanceMonitorSource : IMISource
    {
        /// <summary>
        /// Always reads the singleton, so every source instance reports on the same monitor.
        /// </summary>
        public static PerformanceMonitor Monitor => PerformanceMonitor.Instance;

        public Task<MIResult> Query(MIQuery query)
        {
            //
            // Query analysis...
            //
            var analyzer = new MIQueryAnalyzer(query);

            //
            // Prepares response...
            //
            var result = new MIResult
            {
                Origin = GetType().Name
            };

            if (analyzer.NumberOfSegments == 0)
            {
                //
                // GetStatus()...
                //
                result = result.WithRecordSet(MIRecordSetFactory.CreateSelf(GetStatus())).WithRecordSet(GetCollectionsRS());
            }
            else
            {
                //
                // Collections
                //
                switch (analyzer.Names.First())
                {
                    // Only the first name is checked; any later segments in the query are ignored.
                    case "Counters":
                    {
                        result = result.WithRecordSet(GetCounters());
                        break;
                    }
                    default:
                    {
                        throw new NotSupportedException($"E4853-04: collection {analyzer.Names.First().Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} not found.");
                    }
                }
            }

            //
            // Return...
            //
            return Task.FromResult(result);
        }

        private PerformanceMonitorMI GetStatus()
        {
            // Uses the assembly-qualified name of the monitor's runtime type, so a subclass is
            // reported as itself.
            return new PerformanceMonitorMI
            {
                Implementation = Monitor.GetType().AssemblyQualifiedName
            };
        }

        private MIRecordSet GetCollectionsRS() => MIRecordSetFactory.CreateCollection(new[] { new MICollection("Counters") }
        );

        /// <summary>
        /// Takes a fresh status snapshot on each call and orders it by event key, so the listing
        /// order does not depend on the monitor's internal order.
        /// </summary>
        public MIRecordSet GetCounters() => MIRecordSetFactory.Create("Counters", Monitor.GetStatus().OrderBy(s => s.EventKey).Select(s => new PerformanceCounterMI(s)));
    }
}
