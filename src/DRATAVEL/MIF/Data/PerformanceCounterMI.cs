/*
 * Management-interface row for one performance counter, filled from a PerformanceStatus;
 * throughput and duration are tagged with cell templates.
 */
using Common.Statistics;
using MIF.Data.Attributes;

namespace DRATAVEL.MIF.Data
{

    public class PerformanceCounterMI
    {
        public string EventKey;

        [MICellTemplate("performance-rate")]
        public double Throughput;

        [MICellTemplate("duration")]
        public double Duration;

        public long Count;

        public PerformanceCounterMI()
        {
        }

        internal PerformanceCounterMI(PerformanceStatus argument)
        {
            EventKey = argument.EventKey;
            Throughput = argument.Throughput;
            // Duration takes the status's total duration, not a per-event average.
            Duration = argument.TotalDuration;
            Count = argument.Count;
        }
    }
}
