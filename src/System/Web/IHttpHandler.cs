namespace System.Web
{
    /// <summary>
    /// The definition of System.Web.IHttpHandler, for cores which don't
    /// have web components.
    /// </summary>
    public interface IHttpHandler
    {
        /// <summary>
        /// When true, one instance may serve several requests, so it keeps no per-request state.
        /// </summary>
        bool IsReusable { get; }

        void ProcessRequest(HttpContext context);
    }
}
