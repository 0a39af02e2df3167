/*
 * Event that requests a socket write, carrying a byte array and a count; it has the same fields as
 * the relay write request, but ShouldDefer stays false.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events;

internal class SocketWriteStartEvent : SocketProxyContextEvent
{
    /// <summary>
    /// Holds the caller's array reference without copying it.
    /// </summary>
    public readonly byte[] Buffer;
    public readonly int Count;

    public SocketWriteStartEvent(SocketProxyContext rc, byte[] buffer, int count) : base(rc)
    {
        Buffer = buffer;
        Count = count;
    }
}
