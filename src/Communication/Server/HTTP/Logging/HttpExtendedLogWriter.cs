/*
 * Formats one space-separated line per completed request in a W3C extended field layout. Each line
 * is appended to a file, or to the debug log when no directory is set. The file and its directive
 * lines are created on the first record and shared under _lockobj. Writes are flushed at most
 * every ten seconds. Dispose closes the file, so a later record reopens it, and errors while
 * writing are logged instead of reaching the caller.
 */
using Communication.Server.HTTP.Abstract;
using System;
using System.IO;
using System.Net;
using Common;
using System.Text;

namespace Communication.Server.HTTP.Logging
{
    public class HttpExtendedLogWriter : IHttpLogWriter, IDisposable
    {
        public string LogDirectory { get; set; }
        public object _lockobj = new object();
        public bool EnableLogging { get; set; }

        public void WriteLogRecord(HttpContextLocal context)
        {
            try
            {
                if ( ! EnableLogging )
                    return;
                StringBuilder sb = new StringBuilder();
                // Values are written in _fieldlist order, which matches the #Fields directive.
                foreach (var f in _fieldlist)
                {
                    if (sb.Length > 0)
                        sb.Append(" ");
                    sb.Append(GetFieldValue(context, f));
                }
                if ( LogDirectory != null)
                {
                    InitializeLogFile();
                    WriteLogRecordLine(sb.ToString());
                }
                else
                {
                    Common.Log.Debug("http-log: {0}",sb);
                }
            }
            catch (Exception ex)
            {
                Common.Log.Error("E2075-01: HTTP server log writing error:\n{0}",ex.ToSummaryString());
            }
        }
        /// <summary>
        /// This order defines both the #Fields directive and the column order of every record.
        /// </summary>
        private static string[] _fieldlist = new string[]
        {
            "date",
            "time",
            "s-ip",
            "c-ip",
            "sc-status",
            "cs-method",
            "cs-uri-stem",
            "cs-uri-query",
            "cs(User-Agent)",
            "time-taken",
            "cs-bytes",
            "sc-bytes",
        };
        private string GetFieldValue(HttpContextLocal context,string field)
        {
            // Any field without a case, or whose lookup throws, is written as "-".
            string value = null;
            try
            {
                DateTime start = context.StartTime;
                switch (field)
                {
                    case "date":
                        value = start.ToString("yyyy-MM-dd");
                        break;
                    case "time":
                        value = start.ToString("HH:mm:ss");
                        break;
                    case "c-ip":
                        value = ConvertIP(context.ClientIP);
                        break;
                    case "s-ip":
                        value = ConvertIP(context.ServerIP);
                        break;
                    case "sc-status":
                        int code = context.Response.StatusCode;
                        value = code.ToString();
                        break;
                    case "cs-method":
                        value = context.Request.HttpMethod;
                        break;
                    case "cs-bytes":
                        value = context.InputBytes.ToString();
                        break;
                    case "cs-uri-stem":
                        value = context.Request.Path;
                        break;
                    case "cs(User-Agent)":
                        value = context.Request.UserAgent;
                        break;
                    case "sc-bytes":
                        value = context.OutputBytes.ToString();
                        break;
                }
                if (value != null)
                {
                    // Escaping keeps values free of spaces so the columns stay aligned, for
                    // example "a b" becomes "a%20b".
                    value = Uri.EscapeDataString(value);
                }
            }
            catch (Exception ex)
            {
                Common.Log.Warning("W2075-02: http log field {0} error:\n{1}", field.Quote(QuoteFormat.SingleQuoteEscapeDuplicate), ex.ToSummaryString());
            }

            if (value != null)
                return value;
            return "-";
        }
        private string ConvertIP(EndPoint endpoint)
        {
            if (endpoint is IPEndPoint ep)
                return ep.Address.ToString();
            // A null endpoint throws here; GetFieldValue catches that, logs a warning and writes
            // "-".
            return endpoint.ToString();
        }

        public Stream _logfile;
        public StreamWriter _writer;
        public DateTime _lastflush;
        private void InitializeLogFile()
        {
            lock (_lockobj)
            {
                if (_logfile == null)
                {
                    Directory.CreateDirectory(LogDirectory);
                    // Appends to a file named logfile, and FileShare.Read lets other processes
                    // read it while it is open.
                    _logfile = new FileStream(Path.Combine(LogDirectory, "logfile"), FileMode.Append, FileAccess.Write, FileShare.Read);
                    _writer = new StreamWriter(_logfile);
                    // Directive lines are written each time the file is opened, so an appended
                    // file can hold several header blocks.
                    _writer.WriteLine("#Software: Cube 256 File System");
                    _writer.WriteLine("#Version: 1.0");
                    _writer.WriteLine("#Date: " + DateTime.UtcNow.ToString("r"));
                    _writer.WriteLine("#Fields: " + _fieldlist.ToSeparatorList(" "));
                }
            }
        }
        private void WriteLogRecordLine(string sb)
        {
            lock (_lockobj)
            {
                _writer.WriteLine(sb);
                var now = DateTime.UtcNow;
                // _lastflush starts at DateTime.MinValue, so the first record flushes at once.
                // Later records may stay buffered for up to ten seconds or until Dispose.
                if ((now-_lastflush).TotalSeconds > 10)
                {
                    _writer.Flush();
                    _logfile.Flush();
                    _lastflush = now;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            lock (_lockobj)
            {
                if (_logfile != null)
                {
                    // Disposing the writer flushes any buffered lines before the file stream is
                    // closed.
                    _writer.Dispose();
                    _writer = null;
                    _logfile.Dispose();
                    _logfile = null;
                }
            }
        }
    }
}
