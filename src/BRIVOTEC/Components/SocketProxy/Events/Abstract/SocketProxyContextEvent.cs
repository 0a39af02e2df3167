/*
 * Base for the proxy's events: each one holds the context it concerns, and ToString returns the
 * concrete event class name.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events.Abstract;

internal abstract class SocketProxyContextEvent
{
    public SocketProxyContext Context { get; }
    /// <summary>
    /// Defaults to false; only the relay read, relay write and relay write-request events override
    /// it to true.
    /// </summary>
    public virtual bool ShouldDefer => false;

    public SocketProxyContextEvent(SocketProxyContext context)
    {
        Context = context;
    }

    public override string ToString() => GetType().Name;
}
