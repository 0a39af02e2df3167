/*
 * Adapts a call handler to the asynchronous HTTP handler pattern. BeginProcessRequest builds a
 * call context, runs Process on a newly started task and returns the context at once as the
 * IAsyncResult, while Process passes the call to the wrapped handler. If the handler throws, the
 * error is stored in a field and the context is marked completed, so EndProcessRequest can rethrow
 * it.
 */
using Communication.Interfaces;
using Communication.Interfaces.HTTP;
using Communication.Server.HTTP.Abstract;
using System.Web;
using IHttpAsyncHandler = Communication.Interfaces.IHttpAsyncHandler;

namespace Communication.Server.HTTP.Wrappers
{
    internal class CallHandlerWrapper : WebHandlerWrapper, IHttpAsyncHandler, IHttpCallHandlerWrapper
    {
        public IWebHandlerCall Handler { get; }

        public bool IsReusable => false;

        /// <summary>
        /// Set only when Process throws and never cleared, so an instance suits one request.
        /// </summary>
        private System.Exception _error;

        public CallHandlerWrapper(IWebHandlerCall handler) : base(handler)
        {
            Handler = handler;
        }

        // IHttpAsyncHandler member
        public System.IAsyncResult BeginProcessRequest(HttpContextBase context, System.AsyncCallback cb, object extraData)
        {
            _ = Handler;

            HttpAsyncCallContext cc = new HttpAsyncCallContext(context, cb, extraData);
            // Binding happens before the task starts, so Process gets a context already tied to
            // this wrapper and request path.
            cc.SetWrapper(this, new Interfaces.HttpVirtualPath(context.Request.Path, null));

            new System.Threading.Tasks.Task(() =>
            {
                try
                {
                    Process(cc);
                }
                catch (System.Exception error)
                {
                    // A failing handler completes the call, and EndProcessRequest hands on its error.
                    _error = error;
                    cc.SetCompleted();
                }
            }).Start();

            return cc;
        }

        // IHttpAsyncHandler member
        public void EndProcessRequest(System.IAsyncResult result)
        {
            if (_error != null)
            {
                // Rethrows with the handler's original stack trace rather than starting a new one
                // here.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_error).Throw();
            }
        }

        // IHttpCallHandlerWrapper member
        public void Process(IHttpCallContext call)
        {
            Handler.Process(call);
        }
    }
}
