/*
 * Looks up sessions by ID, creates anonymous sessions from a context, and accepts added sessions
 * and services.
 */
using System;

namespace Communication.Interfaces
{
    public interface ISessionManager : IServiceProvider
    {
        IWebBrowserSession Lookup(String id);
        IWebBrowserSession CreateAnonymous(Object context);
        void AddSession(Object session);
        void AddService(IServiceProvider service);
    }
}
