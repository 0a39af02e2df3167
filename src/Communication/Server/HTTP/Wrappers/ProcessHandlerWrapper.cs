/*
 * Wraps a handler that needs only the HTTP context: Process forwards the context and ignores the
 * session and path arguments.
 */
using Communication.Interfaces;
using Communication.Server.HTTP.Abstract;
using System.Web;

namespace Communication.Server.HTTP.Wrappers
{
    internal class ProcessHandlerWrapper : WebHandlerWrapper
    {
        private readonly IWebHandlerProcess _handler;
        public ProcessHandlerWrapper(IWebHandlerProcess handler) : base(handler)
        {
            _handler = handler;
        }
        public override void Process(HttpContextBase context, IWebBrowserSession session, string hpath)
        {
            _handler.Process(context);
        }
    }
}
