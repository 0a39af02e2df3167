using BRIVOTEC.Network;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Security;

/// <summary>
/// Provides an interface to an authentication manager that is the focal point for access
/// and mediation of authentication objects that are used and show in acttive sessions
/// on the node with the authentication manager
/// </summary>
public interface IAuthenticationManager : IDisposable
{
    /// <summary>
    /// Adapter for which sessions are managed.
    /// </summary>
    INetworkAdapter Adapter { get; }

    /// <summary>
    /// Security provider the manager uses.
    /// </summary>
    ISecurityProvider Security { get; }
    /// <summary>
    /// Gets a collection of authentication sesssions (by all means, react with enumeration syntax)
    /// </summary>
    IEnumerable<IAuthenticationSession> Sessions { get; }

    /// <summary>
    /// Accepts a certificate into the node security domain provider by validating that the certificate's chain of trust
    /// </summary>
    CubeNetCertificate? AcceptCertificate(CubeNetCertificate c);

    /// <summary>
    /// Finds the session for origin and destination, creating one only when createif is true;
    /// responder marks the responding side.
    /// </summary>
    IAuthenticationSession AcquireSession(NetworkAddress origin, NetworkAddress destination, bool createif, bool responder = false);

    /// <summary>
    /// Removes a session and reports whether it was present.
    /// </summary>
    bool DiscardSession(IAuthenticationSession session);

    /// <summary>
    /// Adds a session to the Sessions collection.
    /// </summary>
    void RegisterSession(IAuthenticationSession session);
}
