namespace BRIVOTEC.Components.Security;

using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;

/// <summary>
/// The adapter's authentication session with the peer of a service, as a service sees it.
/// </summary>
public class AuthenticationSession
{
    public AuthenticationSession(IAuthenticationSession session)
    {
        this.Session = session;
    }

    /// <summary>
    /// The adapter's session.
    /// </summary>
    public IAuthenticationSession Session { get; }

    /// <summary>
    /// The certificate the peer authenticated with; null until the session is authenticated.
    /// </summary>
    public CubeNetCertificate Certificate => (Session as CubeNetAuthenticationSession)?.Certificate;

    public bool IsAuthenticated => Session.IsAuthenticated;

    public string ToDebugString() => Session.ToDebugString();

    public override string ToString() => Session.ToString();
}
