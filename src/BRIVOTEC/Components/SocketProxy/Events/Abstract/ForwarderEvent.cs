/*
 * Event tied to a ForwarderContext, which is stored both as the typed Client and, through the base
 * constructor, as the general Context.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events.Abstract;

internal abstract class ForwarderEvent : SocketProxyContextEvent
{
    public ForwarderContext Client { get; }

    public ForwarderEvent(ForwarderContext client) : base(client)
    {
        Client = client;
    }
}
