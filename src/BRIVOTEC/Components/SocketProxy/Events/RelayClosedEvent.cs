/*
 * Event signalling that the relay for a context has closed; it carries only the context.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events;

internal class RelayClosedEvent : SocketProxyContextEvent
{
    public RelayClosedEvent(SocketProxyContext context) : base(context)
    {
    }
}
