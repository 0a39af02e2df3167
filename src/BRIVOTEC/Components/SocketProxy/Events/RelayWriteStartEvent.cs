/*
 * Event that requests a relay write for a context, carrying a byte array and a count; ShouldDefer
 * is true.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events;

internal class RelayWriteStartEvent : SocketProxyContextEvent
{
    /// <summary>
    /// Stores the reference passed to the constructor, so the array is not copied and later changes
    /// to it are seen here.
    /// </summary>
    public readonly byte[] Buffer;
    public readonly int Count;
    public override bool ShouldDefer => true;

    public RelayWriteStartEvent(SocketProxyContext rc, byte[] buffer, int count) : base(rc)
    {
        Buffer = buffer;
        Count = count;
    }
}
