/*
 * Web handler that processes a request from an HttpContextBase.
 */
namespace Communication.Interfaces
{
    public interface IWebHandlerProcess : IWebHandler
    {
        void Process(System.Web.HttpContextBase context);
    }
}
