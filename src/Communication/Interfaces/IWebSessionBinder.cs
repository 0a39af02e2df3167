/*
 * Try-pattern lookup that returns whether a session was found and hands it out through an out
 * parameter.
 */
using System;

namespace Communication.Interfaces
{
    public interface IWebSessionBinder
    {
        Boolean TryGetSession(out IWebBrowserSession session);
    }
}
