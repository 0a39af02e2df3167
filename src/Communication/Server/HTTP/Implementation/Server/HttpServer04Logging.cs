/*
 * Counts served calls and writes one transaction log record per call through an extended log
 * writer. The writer is created lazily on first use from the EnableLogging and LogDirectory
 * settings. Write errors are logged as warnings and do not propagate to the caller.
 */
using Common;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Implementation.Context;
using Communication.Server.HTTP.Logging;
using System;
using System.Threading;

namespace Communication.Server.HTTP.Implementation.Server
{
    /// <summary>
    /// Adds HTTP transcation logging
    /// </summary>
    public abstract class HttpServer04Logging : HttpServer03Contexts
    {
        // log file writer.
        private readonly Lazy<HttpExtendedLogWriter> _log;
        // behind-implementation call counter.
        private int _callcount;

        protected IHttpLogWriter LogWriter => _log.Value;

        public override int CallCount => _callcount;

        // constructor & helper.
        public HttpServer04Logging()
        {
            // EnableLogging and LogDirectory are read when the writer is first used, so changes
            // made after the first log record have no effect on it.
            _log = new Lazy<HttpExtendedLogWriter>(AcquireLogWriter);
            return;
        }

        private HttpExtendedLogWriter AcquireLogWriter()
        {
            return (new HttpExtendedLogWriter()
            {
                EnableLogging = EnableLogging,
                LogDirectory = LogDirectory,
            });
        }

        internal void WriteLogRecord(HttpContext090Others context)
        {
            // Incremented atomically because records can be written concurrently; the count
            // includes calls whose write later fails.
            Interlocked.Increment(ref _callcount);
            try
            {
                LogWriter.WriteLogRecord(context);
            }
            catch (Exception error)
            {
                Warning("W2373-25: HTTP server log write error:\n" + error.ToSummaryString());
            }
            return;
        }
    }
}
