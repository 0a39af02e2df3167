/*
 * Event for a finished socket read that carries its asynchronous result; unlike the relay read, it
 * is not deferred.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events;

internal class SocketReadCompleteEvent : SocketProxyTransferEvent
{
    public SocketReadCompleteEvent(SocketProxyContext context, IAsyncResult ar) : base(context, ar)
    {
    }
}
