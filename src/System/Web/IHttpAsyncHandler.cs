using System;

namespace System.Web
{
    /// <summary>
    /// The definition of System.Web.IHttpAsyncHandler, for cores which don't
    /// have web components.
    /// </summary>
    public interface IHttpAsyncHandler
    {
        /// <summary>
        /// When true, the host may keep one instance and reuse it for later requests.
        /// </summary>
        bool IsReusable { get; }

        /// <summary>
        /// Each Begin call is paired with one EndProcessRequest call on the returned result.
        /// </summary>
        IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData);
        void EndProcessRequest(IAsyncResult result);
    }
}
