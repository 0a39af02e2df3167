/*
 * Web session manager adding pairing and authenticated session creation, host profiles,
 * persistence of whole sessions or single items, item loading, change notification, shutdown
 * status and expiration settings.
 */
using System;

namespace Communication.Interfaces
{
    public interface IWebSessionManager : ISessionManager, IServiceProvider, ISessionManagerSecurity, IDisposable
    {
        Boolean DisableExpiration { get; set; }
        double SessionIdleTimeout { get; set; }
        Boolean IsShutdownInProgress { get; }

        IWebBrowserSession CreatePairing(Object pairarg);
        IWebBrowserSession CreateAuthenticated(Object autharg);
        /// <summary>
        /// The isdefault flag marks whether this profile becomes the default host profile.
        /// </summary>
        void AddHostProfile(HostProfile profile, Boolean isdefault);
        HostProfile GetHostProfile(String host);
        void Persist(IWebBrowserSession session);
        /// <summary>
        /// Stores one keyed value for a session; LoadItem reads by the same session and key.
        /// </summary>
        void PersistItem(IWebBrowserSession session, String key, Object value);
        void AddService(Type type, Object argument);
        Object LoadItem(IWebBrowserSession session, String key);
        /// <summary>
        /// Notifies the manager that the given session has changed.
        /// </summary>
        void SessionChanged(IWebBrowserSession session);
    }
}
