/*
 * Event for a finished socket write that holds its asynchronous result; unlike the relay write, it
 * has no count.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events;

internal class SocketWriteCompleteEvent : SocketProxyTransferEvent
{
    public SocketWriteCompleteEvent(SocketProxyContext context, IAsyncResult ar) : base(context, ar)
    {
    }
}
