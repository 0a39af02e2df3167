/*
 * Appends each submitted message to a text file as one line: an optional timestamp prefix, then
 * the header with CRLF turned into LF.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Common.Logging
{
    /// <summary>
    /// An <see cref="ILogFollower"> that writes log messages to a given local file as text.
    /// </summary>
    public class LocalFileLogWriter : ILogFollower
    {
        private readonly string _filepath;

        public bool IncludeTimestamp { get; set; }

        public LogSeverity MinimumSeverity { get; set; }

        public LogPrinterFormat Format { get; set; }

        public LocalFileLogWriter(string filepath)
        {
            _filepath = filepath;
            IncludeTimestamp = true;
        }

        public void Submit(ILogMessage log, LogMessageSubmitOptions options)
        {
            var sb = new StringBuilder();

            try
            {
                if (IncludeTimestamp)
                {
                    // Shows seconds since UniqueTimeSource.StartTime right-aligned to 10
                    // characters, then the thread id as six hex digits. For example, 2.5 s on
                    // thread 26 gives "T+    2.500s:00001A: ".
                    sb.AppendFormat(string.Format("T+{0,10:0.000s}", (log.EventTime - UniqueTimeSource.StartTime).TotalSeconds));
                    sb.AppendFormat(string.Format(":{0:X6}", Thread.CurrentThread.ManagedThreadId));
                    sb.Append(": ");
                }

                sb.Append(ConvertLineEndings(log.Header));
                sb.Append("\n");

                // The file is opened and appended for each message. Any exception is caught and
                // discarded, so a failed write loses only that message.
                File.AppendAllText(_filepath, sb.ToString());
            }
            catch (Exception)
            {
            }
        }

        private string ConvertLineEndings(string argument)
        {
            return new Regex("\r\n").Replace(argument, m => "\n");
        }
    }
}
