namespace System.Web
{
    /// <summary>
    /// The definition of System.Web.HttpContextBase, for cores which don't have web components:
    /// the request, response and server of one HTTP call, as the server's context provides them.
    /// </summary>
    public abstract class HttpContextBase
    {
        public abstract HttpRequestBase Request { get; }

        public abstract HttpResponseBase Response { get; }

        public abstract HttpServerUtilityBase Server { get; }
    }
}
