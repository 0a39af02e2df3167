/*
 * Event that starts a socket read for a context; it carries no data and is not deferred.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events;

internal class SocketReadStartEvent : SocketProxyContextEvent
{
    public SocketReadStartEvent(SocketProxyContext context) : base(context)
    {
    }
}
