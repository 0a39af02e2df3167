/*
 * Wraps a session-aware handler and passes it the context, the session and a path relative to the
 * handler.
 */
using Communication.Interfaces;
using Communication.Server.HTTP.Abstract;
using System.Web;

namespace Communication.Server.HTTP.Wrappers
{
    internal class ProcessSessionHandlerWrapper : WebHandlerWrapper
    {
        private readonly IWebHandlerProcessSession _handler;
        public ProcessSessionHandlerWrapper(IWebHandlerProcessSession handler) : base(handler)
        {
            _handler = handler;
        }
        public override void Process(HttpContextBase context, IWebBrowserSession session, string hpath)
        {
            // With no path given, the request path loses the handler prefix: prefix "/api/" turns
            // "/api/items" into "items", and a null prefix strips the leading "/".
            if (hpath == null)  // standard workflow
            {
                hpath = context.Request.Path;
                string prefix = _handler.Prefix ?? "/";
                if (hpath.StartsWith(prefix))
                {
                    hpath = hpath.Substring(prefix.Length); // remove prefix 
                }
            }
            _handler.Process(context, session, hpath);
        }
    }
}
