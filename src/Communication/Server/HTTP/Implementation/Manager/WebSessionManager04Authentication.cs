/*
 * Resolves a caller identity from an argument of many possible kinds by unwrapping it in a loop
 * until it reaches an ISecurityPrincipal, null, or an unrecognised type. For example, an
 * IAuthenticationSite yields its Authentication; if that is password credentials,
 * SessionAuthenticationDataFactory converts it and the result is unwrapped again. Unrecognised
 * types log a warning and give null; the result, even null, is traced.
 */
using Communication.Interfaces;
using Communication.Server.Authentication;
using Security;
using Security.Interfaces.Authentication;
using Security.Interfaces.Passwords;

namespace Communication.Server.HTTP.Implementation.Manager;

public abstract class WebSessionManager04Authentication : WebSessionManager03Timers
{
    public override ISecurityPrincipal GetClientIdentity(object argument)
    {
        ISecurityPrincipal identity = null;

        while (true)
        {
            // Cases are tried from top to bottom, so an object matching several types is handled
            // by the first. continue re-runs the switch on the unwrapped value; break leaves the
            // switch, and the break after it ends the loop.
            switch (argument)
            {
                case null: break;
                case ISecurityPrincipal p: identity = p; break;
                case IAuthenticationSite d: argument = d.Authentication; continue;
                case SessionAuthenticationData d: argument = ValidateSessionAuthenticationData(d); continue;
                case IAuthenticationContextCredentials d: argument = d.Remote; continue;
                case IPasswordContextCredentials: argument = SessionAuthenticationDataFactory.CreateFrom(argument); continue;
                case WebAuthenticationProcedure p: argument = p.Value; continue;
                case IAuthenticationPrincipalSession d: argument = d.Identity; continue;
                default:
                    Warning("W2196-25: WEB session manager [" + this + "] was unable to obtain identity from [" + (argument != null ? argument.ToString() : null) + "].");
                    break;
            }

            break;
        }

        TraceAuthentication("M2561-20: WEB session manager [" + this + "] accepted [" + identity + "].");
        return identity;
    }
}
