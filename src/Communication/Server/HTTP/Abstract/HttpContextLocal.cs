using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Common;
using Common.Statistics;
using Communication.Diagnostics;

namespace Communication.Server.HTTP.Abstract
{
/// <summary>
/// HTTP context abstract base class with separate transaction response streaming ...
/// </summary>
public abstract class HttpContextLocal : HttpContextBase
{
    /// <summary>
    /// Buffer size for all relevant HTTP Client Context processing ...
    /// </summary>
    public const int BufferSize = 32 * 1024;

    /// <summary>
    /// HTTP (entity) header line maximum length in bytes ...
    /// </summary>
    public const int HeaderLineMaximumBytes = 4096;

    /// <summary>
    /// This is output buffer maximum for [send-entity].spool-buffer ...
    /// </summary>
    public const int OutputBufferMaximum = 64 * 1024;

    /// <summary>
    /// Idle timeout (seconds) to causes raw mode session to close ...
    /// </summary>
    public static double ConnectionIdleTimeoutShort = 20.0; // <-- 20s not doing any work, then close ...

    /// <summary>
    /// Idle timeout (seconds) to cause just connection close (ex. to recycle file descriptor etc) ...
    /// </summary>
    public static double ConnectionIdleTimeoutLong = 3600.0; // <-- (default) one hour not doing any work, then close ...

    /// <summary>
    /// Duration timeout limiting the execution period of a single request (seconds) ...
    /// </summary>
    public static double DurationLimitDefault = 10.0; // <-- 10s to complete the whole transaction ...

    /// <summary>
    /// Whether to disable connection timeouts causing sessions to remain open forever ....
    /// </summary>
    public static bool DisabledConnectionIdleTimeout = true; // <-- don't close idle session(s) ...

    /// <summary>
    /// Seconds allowed for header and content receipt once reading starts.
    /// </summary>
    public static double RequestReceiveTimeout = 30.0; // <-- should have established BR state within 30 seconds earlier, otherwise close ...
    public static double ResponseSendTimeout = 30.0; // <-- should have established ER or EC state within 30 seconds earlier, otherwise close ...

    /// <summary>
    /// Raw-mode idle timeout in seconds, also used as the context timer interval.
    /// </summary>
    public static double RawSocketKeepAliveInterval = 60.0; // <-- raw mode service idle session close ... (checked by 3 qtr interval timer)

    // abstract ...

    public abstract long BytesReceived { get; }

    public abstract long BytesSent { get; }

    public abstract EndPoint ClientIP { get; }

    public abstract Int32 ID { get; }

    internal abstract HttpServer S { get; }

    public abstract EndPoint ServerIP { get; }

    public abstract DateTime StartTime { get; }      // wall-clock

    /// <summary>
    /// Bytes for the current request; BytesReceived accumulates the finished ones.
    /// </summary>
    public abstract Int64 InputBytes { get; }
    public abstract Int64 OutputBytes { get; }

    public abstract TcpClient Client { get; }

    public abstract Boolean IsSecure { get; }

    public abstract void Start();

    public abstract void Close();

    internal abstract void TriggerExecute();

    // trace control ...

    public virtual Boolean ShowSummary { get { return ClassTrace.IsTraceEnabled(typeof(HttpServerSummaryTraceFlag)); } }
    public virtual Boolean ShowHeaders { get { return ClassTrace.IsTraceEnabled(typeof(HttpServerHeadersTraceFlag)); } }
    public virtual Boolean ShowIO { get { return ClassTrace.IsTraceEnabled(typeof(HttpServerIOTraceFlag)); } }

    public virtual bool DisableTrace { get; }
}
}
