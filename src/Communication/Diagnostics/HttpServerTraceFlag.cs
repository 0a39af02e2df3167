/*
 * Empty classes whose types act as trace switches, all derived from HttpServerTraceFlag; code
 * tests a flag by its type, as DAVAction does with typeof(HttpServerWarningsTraceFlag) in
 * ShowWarnings.
 */
namespace Communication.Diagnostics
{
    /// <summary>
    /// Base marker type for HTTP server tracing; the server, its contexts and responses read the
    /// flags below.
    /// </summary>
    public class HttpServerTraceFlag
    {
    }

    public class HttpServerVerboseTraceFlag : HttpServerTraceFlag
    {
    }

    /// <summary>
    /// DAVAction shows warnings when either this flag or DAVHandlerTraceFlag is enabled.
    /// </summary>
    public class HttpServerWarningsTraceFlag : HttpServerTraceFlag
    {
    }

    public class HttpServerSummaryTraceFlag : HttpServerTraceFlag
    {
    }

    public class HttpServerHeadersTraceFlag : HttpServerTraceFlag
    {
    }

    public class HttpServerCertificatesTraceFlag : HttpServerTraceFlag
    {
    }

    public class HttpServerContextTraceFlag : HttpServerTraceFlag
    {
    }

    public class HttpServerDataTraceFlag : HttpServerTraceFlag
    {
    }

    public class HttpServerEventsTraceFlag : HttpServerTraceFlag
    {
    }

    public class HttpServerIOTraceFlag : HttpServerTraceFlag
    {
    }

    public class HttpServerStateTraceFlag : HttpServerTraceFlag
    {
    }

    /// <summary>
    /// The HttpContext and HttpResponse flags also derive from HttpServerTraceFlag, so they stay in
    /// the server's flag family and are split into events and state.
    /// </summary>
    public class HttpContextEventsTraceFlag : HttpServerTraceFlag
    {
    }

    public class HttpContextStateTraceFlag : HttpServerTraceFlag
    {
    }

    public class HttpResponseEventsTraceFlag : HttpServerTraceFlag
    {
    }

    public class HttpResponseStateTraceFlag : HttpServerTraceFlag
    {
    }
}
