namespace Communication.Diagnostics
{
    /// <summary>
    /// Marker types for web-socket tracing: the client side and the server-side protocol stream.
    /// </summary>
    public class WebSocketClientSetupTraceFlag
    {
    }

    public class WebSocketClientIOTraceFlag
    {
    }

    public class WebSocketClientLowIOTraceFlag
    {
    }

    public class WebSocketProtocolVerboseTraceFlag
    {
    }

    public class WebSocketProtocolEventsTraceFlag
    {
    }

    public class WebSocketProtocolStateTraceFlag
    {
    }

    public class WebSocketProtocolIOTraceFlag
    {
    }

    public class WebSocketProtocolLowIOTraceFlag
    {
    }
}
