using Communication.Interfaces;
using System;
using System.Web;
using IHttpHandler = Communication.Interfaces.IHttpHandler;

namespace Communication.Server.HTTP.Wrappers
{
    /// <summary>
    /// This is a default HTTP handler wrapper (a stub) that triggers the handler directly.
    /// </summary>
    internal class DefaultHandlerWrapper : HttpHandlerWrapper
    {
        protected IHttpHandler Handler { get; }

        /// <summary>
        /// A null handler is rejected here, so Process can call it without checking.
        /// </summary>
        public DefaultHandlerWrapper(IHttpHandler handler)
        {
            Handler = handler ?? throw new ArgumentNullException();
        }
        /// <summary>
        /// session and hpath are ignored; the handler only gets the context.
        /// </summary>
        public override void Process(HttpContextBase context, IWebBrowserSession session, string hpath)
        {
            Handler.ProcessRequest(context);
        }
    }
}
