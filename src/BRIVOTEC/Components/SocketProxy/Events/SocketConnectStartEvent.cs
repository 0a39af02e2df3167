/*
 * Event marking the start of a socket connect for a context, carrying only the context.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events;

internal class SocketConnectStartEvent : SocketProxyContextEvent
{
    public SocketConnectStartEvent(SocketProxyContext context) : base(context)
    {
    }
}
