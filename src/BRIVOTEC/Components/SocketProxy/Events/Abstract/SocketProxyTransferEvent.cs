/*
 * Base for events that report a finished asynchronous operation, keeping its IAsyncResult in AR
 * next to the context.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events.Abstract;

internal abstract class SocketProxyTransferEvent : SocketProxyContextEvent
{
    public readonly IAsyncResult AR;

    protected SocketProxyTransferEvent(SocketProxyContext context, IAsyncResult ar) : base(context)
    {
        AR = ar;
    }
}
