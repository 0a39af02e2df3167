/*
 * Event marking the start of a relay connection for a context, carrying nothing but the context.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events;

internal class RelayConnectStartEvent : SocketProxyContextEvent
{
    public RelayConnectStartEvent(SocketProxyContext context) : base(context)
    {
    }
}
