/*
 * Adapts a user-supplied web handler to the server's handler wrapper contract by forwarding its
 * prefix and exposing it as a service by type.
 */
using System;
using Common;
using Communication.Diagnostics;
using Communication.Interfaces;
using Communication.Server.HTTP.Implementation.Context;

namespace Communication.Server.HTTP.Abstract
{
/// <summary>
/// Server internal class to wrap user-defined web handler services ...
/// </summary>
internal abstract class WebHandlerWrapper : HttpHandlerWrapper
{
    private readonly IWebHandler _handler;

    public override string Prefix { get { return _handler.Prefix; } }

    /// <summary>
    /// A null handler throws here, so every other member can dereference _handler without checks.
    /// </summary>
    public WebHandlerWrapper(IWebHandler handler) { _handler = handler ?? throw new ArgumentNullException(); }

    public override string ToString() { return this.GetType().Name + "(" + _handler.GetType().Name + ")"; }

    /// <summary>
    /// Returns the handler only when it can be assigned to the requested type, for example an
    /// interface it implements; otherwise null.
    /// </summary>
    public override object GetService(Type stype) { return stype.IsAssignableFrom(_handler.GetType()) ? _handler : null ; }
}
}
