/*
 * Receives log messages and writes those at or above MinimumSeverity to System.Diagnostics.Trace.
 * The output is either one header line or, in extended format, a separator line, the header and
 * each body item. Timestamps are seconds since UniqueTimeSource.StartTime plus the calling
 * thread's ID, unless the disable-timestamp trace flag is enabled.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace Common.Logging
{
    public class TraceLogFollower : ILogFollower
    {
        public LogPrinterFormat Format { get; set; }
        public LogSeverity MinimumSeverity { get; set; }

        protected bool DisableTimestamp => ClassTrace.IsTraceEnabled(typeof(TraceLogFollowerDisableTimestampTraceFlag));

        public TraceLogFollower() { }

        public void Submit(ILogMessage log, LogMessageSubmitOptions options)
        {
            if (log.Severity < this.MinimumSeverity)
                return;

            // The follower's own Format is passed through the options, so an explicit Format
            // overrides the options' choice.
            var extended = options.GetEffective(this.Format) == LogPrinterFormat.extended;
            var withcontent = log.Body is object && log.Body.Any();

            if (extended)
            {
                var text = new StringBuilder();

                if (!this.DisableTimestamp)
                {
                    // Example: an event 1.5 seconds after the start, on thread 10, gives T+
                    // 1.500s:0000000A: followed by the text.
                    text.AppendFormat("T+{0,12:0.000s}", (log.EventTime - UniqueTimeSource.StartTime).TotalSeconds);
                    text.AppendFormat(":{0:X8}: ", Thread.CurrentThread.ManagedThreadId);
                }

                if (withcontent)
                {
                    // When a timestamp is written, it shares its line with this separator.
                    text.AppendLine(new string('_', 80));
                    text.AppendLine(log.Header);

                    foreach (var content in log.Body)
                    {
                        // Each body item prints through its ToString, one item per line.
                        text.Append(content.Content.ToString());
                        text.AppendLine();
                    }
                }
                else
                {
                    text.Append(log.Header);
                }

                System.Diagnostics.Trace.WriteLine(text.ToString());
            }
            else
            {
                var text = String.Empty;

                if (!this.DisableTimestamp)
                {
                    text += String.Format("T+{0,12:0.000s}", (log.EventTime - UniqueTimeSource.StartTime).TotalSeconds);
                    text += String.Format(":{0:X8}", Thread.CurrentThread.ManagedThreadId);
                    text += ": ";
                }

                // Output that is not extended drops the body and writes only the header.
                text += log.Header;

                System.Diagnostics.Trace.WriteLine(text);
            }
        }
    }
}
