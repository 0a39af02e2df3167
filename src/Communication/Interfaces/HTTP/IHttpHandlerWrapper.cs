/*
 * Session-processing web handler whose wrapped handler type can be read and replaced.
 */
using System;

namespace Communication.Interfaces.HTTP
{
    public interface IHttpHandlerWrapper : IWebHandlerProcessSession, IWebHandler, IServiceProvider
    {
        Type HandlerType { get; set; }
    }
}
