/*
 * Web handler that processes a request together with its session and handler path.
 */
using System;

namespace Communication.Interfaces
{
    public interface IWebHandlerProcessSession : IWebHandler
    {
        void Process(System.Web.HttpContextBase context, IWebBrowserSession session, String hpath);
    }
}
