/*
 * Event for a finished socket connect that holds its asynchronous result; ShouldDefer keeps the
 * base value of false.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events;

internal class SocketConnectCompleteEvent : SocketProxyTransferEvent
{
    public SocketConnectCompleteEvent(SocketProxyContext context, IAsyncResult ar) : base(context, ar)
    {
    }
}
