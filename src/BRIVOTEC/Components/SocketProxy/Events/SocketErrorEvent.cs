/*
 * Event that reports a socket failure, pairing the affected context with the exception exposed as
 * Error.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events;

internal class SocketErrorEvent : SocketProxyContextEvent
{
    public Exception Error { get; }

    public SocketErrorEvent(SocketProxyContext context, Exception error) : base(context)
    {
        Error = error;
    }
}
