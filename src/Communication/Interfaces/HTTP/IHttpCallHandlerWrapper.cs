/*
 * Handler wrapper that also processes a call context, alongside the session-based processing of
 * its base interfaces.
 */
using System;

namespace Communication.Interfaces.HTTP
{
    public interface IHttpCallHandlerWrapper : IHttpHandlerWrapper, IWebHandlerProcessSession, IWebHandler, IServiceProvider
    {
        void Process(Communication.Server.HTTP.Abstract.IHttpCallContext call);
    }
}
