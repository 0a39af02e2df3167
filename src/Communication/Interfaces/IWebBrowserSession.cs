/*
 * Browser session combining network session, authentication site and manager-callback roles: it
 * carries identities, host profile, creation and expiration times, pairing data and a manifest,
 * stores keyed items, and raises StateChanged. Holds come from AcquireHold and go back through
 * ReleaseHold, and work can be run through Synchronize.
 */
using System;

namespace Communication.Interfaces
{
    public interface IWebBrowserSession : INetworkSession, IServiceProvider, Security.Interfaces.Authentication.IAuthenticationSite, IWebBrowserSessionToManager
    {
        String ID { get; }
        Object State { get; }
        HostProfile Host { get; set; }
        Boolean IsAnonymous { get; }
        Security.ISecurityPrincipal ClientIdentity { get; }
        Security.ISecurityPrincipal HostIdentity { get; }
        String UPN { get; }
        String LocalUPN { get; }
        String LocalAlias { get; }
        String ExpirationStatus { get; }
        /// <summary>
        /// Settable, unlike the other expiration members.
        /// </summary>
        Boolean ExpirationChanged { get; set; }
        DateTime CreationTime { get; }
        DateTime ExpirationTime { get; }
        IWebSessionManager Manager { get; }
        Boolean IsPairing { get; }
        String PairingInitiatorUPN { get; }
        SessionManifest Manifest { get; }
        Boolean IsActive { get; }

        event EventHandler StateChanged;

        void SetItem(String key, Object argument);
        /// <summary>
        /// Reads back a value stored under the same key by SetItem.
        /// </summary>
        Object GetItem(String key);
        void Attach(Object service);
        /// <summary>
        /// Completion defaults to null, so callers may pass only the action.
        /// </summary>
        void Synchronize(Action action, Action completion = null);
        void SetBlank();
        IWebBrowserSessionHold AcquireHold();
        /// <summary>
        /// Takes the hold object that AcquireHold returned.
        /// </summary>
        void ReleaseHold(IWebBrowserSessionHold hold);
        void IncrementTtl(double ttl);
    }
}
