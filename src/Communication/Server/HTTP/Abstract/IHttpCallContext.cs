/*
 * State of one HTTP call: the underlying context, its bound session, and a handler wrapper with
 * logical path, each set through methods, plus a completion signal.
 */
using System.Web;

namespace Communication.Server.HTTP.Abstract
{
    public interface IHttpCallContext
    {
        HttpContextBase Context { get; }
        Interfaces.IWebBrowserSession Session { get; }

        Interfaces.HttpVirtualPath LogicalPath { get; }
        Interfaces.HTTP.IHttpHandlerWrapper Wrapper { get; }

        void BindToSession(Interfaces.IWebBrowserSession session);

        /// <summary>
        /// Wrapper and logical path are set together in one call.
        /// </summary>
        void SetWrapper(Interfaces.HTTP.IHttpHandlerWrapper wrapper, Interfaces.HttpVirtualPath path);

        void SetCompleted();
    }
};
