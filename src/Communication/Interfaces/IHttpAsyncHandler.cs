/*
 * Asynchronous HTTP handler in the Begin/End pattern: BeginProcessRequest returns an IAsyncResult
 * that EndProcessRequest later receives.
 */
using System;

namespace Communication.Interfaces
{
    public interface IHttpAsyncHandler
    {
        Boolean IsReusable { get; }

        IAsyncResult BeginProcessRequest(System.Web.HttpContextBase context, AsyncCallback cb, Object extraData);

        void EndProcessRequest(IAsyncResult result);
    }
}
