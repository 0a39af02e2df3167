/*
 * Prints every performance monitor counter sorted by event key, one line each: the key padded to
 * 50, the count to width 6, and the total duration with three decimals at width 12.
 */
#region using

using Common;
using Common.Statistics;
using System.Linq;
using System.Threading.Tasks;

#endregion

namespace BRIVOTEC.Utilities.Commands
{
    [AdapterCommand("statistics", "stats")]
    class StatisticsInstruction : Abstract.Instruction
    {
        protected override Task ExecuteOverride()
        {
            Print(
                "D5201-09: performance monitor counters:" +
                PerformanceMonitor.Instance.GetStatus()
                    .OrderBy((s) => s.EventKey)
                    .Select((e) => $@"
D5099-04: {e.EventKey,-50}|{e.Count,6}|{e.TotalDuration.ToString("0.000"),12}")
                    .ToSeparatorList(""));

            return Task.CompletedTask;
        }
    }
}
