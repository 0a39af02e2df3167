/*
 * Callbacks from a session to its manager for scheduling and reporting expiration.
 */
using Communication.Interfaces;

namespace Communication.Server.HTTP.Abstract
{
    public interface IWebSessionManagerToSession
    {
        void ScheduleExpiration(IWebBrowserSession session);

        void ReportExpired(IWebBrowserSession session);
    }
}
