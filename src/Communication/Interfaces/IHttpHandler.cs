/*
 * Synchronous handler that processes a request given an HttpContextBase.
 */
namespace Communication.Interfaces
{
    public interface IHttpHandler
    {
        void ProcessRequest(System.Web.HttpContextBase context);
    }
}
