/*
 * Supplies the session's security principal, looked up lazily from the manager and only while the
 * session is authenticated. The cached lookup is discarded whenever the session enters or leaves
 * an authenticated state, so the next read asks the manager again.
 */
using Communication.Interfaces;
using Security;

namespace Communication.Server.HTTP.Implementation.Session;

public abstract class WebSession05Principal : WebSession04Authentication
{
    public sealed override ISecurityPrincipal? Principal {
        get {
            return _principal.Value;
        }
    }

    private Lazy<ISecurityPrincipal?> _principal;

    public WebSession05Principal(IWebSessionManager manager):
        base(manager)
    {       
        Reset();
    }

    protected override void OnStateChanged(SessionState? sold)
    {
        base.OnStateChanged(sold);
        // invalidate the cached authenticated principal
        var wasAuthenticated = sold is AuthenticatedSessionState;
        var isAuthenticated = State is AuthenticatedSessionState;
        // Only a change of authenticated-ness resets the cache; moving between two authenticated
        // states keeps the cached principal.
        if (wasAuthenticated != isAuthenticated)
        {
            Reset();
        }
    }

    protected override object GetServiceOverride(Type stype)
    {
        // This is an exact type match, so a request for any other type related to
        // ISecurityPrincipal is not answered here.
        return base.GetServiceOverride(stype) ??(
            stype == typeof(ISecurityPrincipal) && this.State is AuthenticatedSessionState ? this.Principal : null
        );
    }

    private void Reset()
    {
        _principal = new(() => GetPrincipal());
    }
    private ISecurityPrincipal? GetPrincipal()
    {
        if (State is AuthenticatedSessionState)
        {
            return this.Manager.GetClientIdentity(this);
        }
        return null;
    }
}
