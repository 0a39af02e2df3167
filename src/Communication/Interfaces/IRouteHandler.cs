/*
 * Returns the HTTP handler to use for a given request context.
 */
namespace Communication.Interfaces
{
    public interface IRouteHandler
    {
        IHttpHandler GetHttpHandler(RequestContext rc);
    }
}
