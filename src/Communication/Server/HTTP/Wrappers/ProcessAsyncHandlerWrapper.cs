/*
 * Lets an asynchronous handler sit where an HttpHandlerWrapper is expected, and serves it only
 * through the begin/end pair, which forwards straight to the wrapped handler. Prefix comes from
 * the handler when it also implements IWebHandler, and is null otherwise. The synchronous Process
 * throws, so callers must detect IHttpAsyncHandler and use BeginProcessRequest and
 * EndProcessRequest instead.
 */
using Communication.Interfaces;
using Communication.Server.HTTP.Abstract;
using System;
using System.Web;
using IHttpAsyncHandler = Communication.Interfaces.IHttpAsyncHandler;

namespace Communication.Server.HTTP.Wrappers
{
    internal class ProcessAsyncHandlerWrapper : HttpHandlerWrapper, IHttpAsyncHandler
    {
        private readonly IHttpAsyncHandler _handler;

        public bool IsReusable => false;
        public override string Prefix => (_handler as IWebHandler)?.Prefix;

        public ProcessAsyncHandlerWrapper(IHttpAsyncHandler handler)
        {
            _handler = handler ?? throw new ArgumentNullException();
        }

        // implement HttpHandlerWrapper - when handler is used synchronously
        public override void Process(HttpContextBase context, IWebBrowserSession session, string hpath)
        {
            throw new NotSupportedException("E2623-04: HTTP async handler wrapper does not support synchronous execution.");
        }

        public IAsyncResult BeginProcessRequest(HttpContextBase context, AsyncCallback cb, object extraData)
        {
            return _handler.BeginProcessRequest(context, cb, extraData);
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            _handler.EndProcessRequest(result);
        }
    }
}
