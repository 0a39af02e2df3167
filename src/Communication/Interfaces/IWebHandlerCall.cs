/*
 * Web handler that processes an HTTP call context.
 */
namespace Communication.Interfaces
{
    public interface IWebHandlerCall : IWebHandler
    {
        void Process(Communication.Server.HTTP.Abstract.IHttpCallContext call);
    }
}
