/*
 * Event for a finished relay read that holds its asynchronous result; unlike the socket read
 * event, it reports ShouldDefer as true.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events;

internal class RelayReadCompleteEvent : SocketProxyTransferEvent
{
    public override bool ShouldDefer => true;
        
    public RelayReadCompleteEvent(SocketProxyContext context, IAsyncResult ar) : base(context, ar)
    {
    }
}
