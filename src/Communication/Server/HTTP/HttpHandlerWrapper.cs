/*
 * Abstract base for the handler wrappers that HttpHandlerWrapperFactory picks, giving defaults
 * that subclasses override: no prefix, no services and no synchronous processing. HandlerType is
 * filled in by the factory after construction.
 */
using System;
using System.Web;

using Communication.Interfaces;
using Communication.Interfaces.HTTP;

namespace Communication.Server.HTTP
{
    abstract class HttpHandlerWrapper : IHttpHandlerWrapper, IWebHandlerProcessSession, IWebHandler, IServiceProvider
    {
        /// <summary>
        /// Reading always yields null, and any assignment throws, so a wrapper never carries its
        /// own prefix.
        /// </summary>
        public virtual string Prefix { get => null; set => throw new InvalidOperationException("E2080-13: HTTP wrapper cannot assign a prefix to ["+ this +"]."); }
        public Type HandlerType { get; set; }

        protected HttpHandlerWrapper()
        {
        }

        public virtual object GetService(Type stype) => null;

        /// <summary>
        /// Only wrappers that override this accept synchronous calls; the base throws
        /// NotSupportedException.
        /// </summary>
        public virtual void Process(HttpContextBase context, IWebBrowserSession session, string hpath) => throw new NotSupportedException("E2943-03: HTTP handler ["+ this +"] does not support synchronous execution.");
    }
}
