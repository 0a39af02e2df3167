/*
 * Keeps process-wide counters of I/O context activity, updated through the static Report call.
 * Created adds one to the total and active counts. Completed subtracts one from the active count
 * and, when an error is passed, adds one to the failed count. Other status codes only reach the
 * optional trace, and Interlocked updates keep the counts right under concurrent reports.
 */
using System;
using System.Threading;

using DORLERIA.Streams.IO;
using Common;

namespace DORLERIA.Streams.Diagnostics
{
    public class IoContextMonitor
    {
        /// <summary>
        /// Report always goes through this shared instance, even though the public constructor
        /// allows others.
        /// </summary>
        static readonly Lazy<IoContextMonitor> _instance = new Lazy<IoContextMonitor>(() => { return new IoContextMonitor(); });
        public static IoContextMonitor Instance => _instance.Value;

        long _totalcount;
        long _activecount;
        long _failedcount;

        public long TotalNumberOfOperations => _totalcount;
        public long NumberOfActiveOperations => _activecount;

        public IoContextMonitor() { return; }

        protected static bool Verbose => ClassTrace.IsTraceEnabled(typeof(IoContextMonitor));
        /// <summary>
        /// Resets the total and active counts only; the failed count is kept.
        /// </summary>
        public void Clear()
        {
            _totalcount = 0L;
            _activecount = 0L;
            return;
        }
        public static void Report(IoContext context, IoContextStatusCode status, Exception error = null)
        {
            Instance.ReportWork(context, status, error);
            return;
        }
        /// <summary>
        /// For example, two Created reports and one Completed report with an error leave total 2,
        /// active 1 and failed 1.
        /// </summary>
        void ReportWork(IoContext context, IoContextStatusCode status, Exception error)
        {
            if (Verbose)
                Log.Create(context.IsTop ? LogSeverity.debug : LogSeverity.debug)
                    .WithHeader("M4316-01: I/O context " + ("[" + context + "]").PadRight(60) + " status [" + status + "].")
                    .WithStackTrace().Submit();

            switch (status)
            {
                case IoContextStatusCode.Created:
                    Interlocked.Increment(ref _totalcount);
                    Interlocked.Increment(ref _activecount);
                    break;
                case IoContextStatusCode.Completed:
                    Interlocked.Decrement(ref _activecount);
                    if (error != null)
                        Interlocked.Increment(ref _failedcount);
                    break;
            }
            return;
        }
    }

}
