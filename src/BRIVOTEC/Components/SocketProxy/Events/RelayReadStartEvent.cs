/*
 * Event that starts a relay read for a context; it overrides ShouldDefer to true, while the socket
 * start events keep false.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events;

internal class RelayReadStartEvent : SocketProxyContextEvent
{
    public override bool ShouldDefer => true;

    public RelayReadStartEvent(SocketProxyContext context) : base(context)
    {
    }
}
