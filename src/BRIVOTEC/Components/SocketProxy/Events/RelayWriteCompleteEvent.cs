/*
 * Event for a finished relay write that holds its asynchronous result and a count supplied by its
 * creator; ShouldDefer is true.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events;

internal class RelayWriteCompleteEvent : SocketProxyTransferEvent
{
    public override bool ShouldDefer => true;
    public int Count { get; }

    public RelayWriteCompleteEvent(SocketProxyContext context, IAsyncResult ar, int count) : base(context, ar)
    {
        Count = count;
    }
}
