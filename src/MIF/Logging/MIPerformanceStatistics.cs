/*
 * Exposes process performance counters as a monitoring source registered under the key
 * "PerformanceMonitor". A query with no path segments returns a self record plus a collection list
 * that contains only "Counters". The self record holds the implementation type, processor count
 * and GC memory estimate. A "Counters" query returns one record per PerformanceMonitor status,
 * sorted by event key. All work happens synchronously, and the result is wrapped in an already
 * completed task.
 */
using Common;
using System;
using System.Linq;
using System.Threading.Tasks;
using Common.Statistics;
using MIF.Abstract;
using MIF.Converters;
using MIF.Data;
using MIF.Data.RecordSets;
using MIF.Logging.Data;

namespace MIF.Logging
{
    public class MIPerformanceStatistics : IMISource {
        public MIPerformanceStatistics() => MIManager.Instance.Register(this, new MISourceParameters { Key = "PerformanceMonitor" });
        public Task<MIResult> Query(MIQuery query)
        {
            MIResult result;
            MIQueryAnalyzer analyser = new MIQueryAnalyzer(query);
            if (analyser.NumberOfSegments == 0)
                result = this.CreateResult()
                             .WithRecordSet(this.GetSelfRS())
                             .WithRecordSet(this.GetCollectionsRS());
            else if (analyser.Names.First() == "Counters")
                result = this.GetCounters();
            else
                throw new NotSupportedException($"E4125-15: MIFL query {analyser.Path.Quote()} not supported.");

            return Task.FromResult(result);
        }

        /// <summary>
        /// Origin carries the concrete class name, and ContainerPath is null unless a path is
        /// passed.
        /// </summary>
        protected MIResult CreateResult(string path = null)=> new MIResult { Origin = this.GetType().Name , ContainerPath=path };

        private MIRecordSet GetSelfRS()
        {
            return MIRecordSetFactory.CreateSelf(new PerformanceMonitorMI { 
                                                            Implementation = this.GetType().AssemblyQualifiedName,
                                                            NumberOfProcessors = Environment.ProcessorCount,
                                                            TotalMemory = this.GetTotalMemory()
                                                });
        }
        private MIRecordSet GetCollectionsRS()=> MIRecordSetFactory.CreateCollection(new MICollection("Counters"));
        private MIResult GetCounters()
        {
            // Sorting by EventKey gives the counter records a stable order from one query to the
            // next.
            var status = PerformanceMonitor.Instance.GetStatus().OrderBy(s=>s.EventKey).Select(ConvertPerformanceData);
            var rs = MIRecordSetFactory.Create("Counters",status);
            return this.CreateResult().WithRecordSet(rs);
        }
        private PerformanceStatusMI ConvertPerformanceData(PerformanceStatus status)
        {
            // Duration is filled from the average duration, not from a single measurement.
            return new PerformanceStatusMI {
                                             EventKey = status.EventKey,
                                             Duration = status.AverageDuration,
                                             Throughput = status.Throughput,
                                             Count = status.Count
                                           };
        }
        /// <summary>
        /// Passing false returns the current estimate of allocated bytes without forcing a garbage
        /// collection first.
        /// </summary>
        private long GetTotalMemory()=> GC.GetTotalMemory(false);

    }
}
