/*
 * Callbacks a manager invokes on a session across adding, loading, expiry checks and unloading.
 */
using System;

namespace Communication.Interfaces
{
    public interface IWebBrowserSessionToManager
    {
        void SessionAdded();
        void PrepareForLoad();
        Boolean SessionExpired();
        void Unload();
    }
}
