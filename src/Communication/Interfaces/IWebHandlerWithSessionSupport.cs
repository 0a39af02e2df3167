/*
 * Lets a handler receive the session manager it should use.
 */
namespace Communication.Interfaces
{
    public interface IWebHandlerWithSessionSupport
    {
        void SetSessionManager(ISessionManager manager);
    }
}
