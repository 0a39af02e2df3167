namespace BRIVOTEC.Components.Security;

using BRIVOTEC.Network;
using BRIVOTEC.Security;

/// <summary>
/// Finds the adapter's authentication sessions between a service and its peers.
/// </summary>
public class SessionAuthenticationManager
{
    public SessionAuthenticationManager(IAuthenticationManager authmgr)
    {
        this.AuthMgr = authmgr;
    }

    public IAuthenticationManager AuthMgr { get; }

    /// <summary>
    /// The session between the local address and the remote one, keyed as the adapter keys it:
    /// from the request sender to its recipient, on the responder side when the remote party
    /// sent the request. Null when the adapter holds none.
    /// </summary>
    public AuthenticationSession AcquireSession(NetworkAddress local, NetworkAddress remote, bool responder)
    {
        var session = responder
            ? AuthMgr.AcquireSession(remote, local, false, true)
            : AuthMgr.AcquireSession(local, remote, false, false);

        return session == null ? null : new AuthenticationSession(session);
    }
}
