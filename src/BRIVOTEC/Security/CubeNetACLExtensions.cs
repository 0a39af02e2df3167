/*
 * Renders an access control list as log text, with one line per entry giving its permission names
 * and then a short description of its selector.
 */
namespace BRIVOTEC.Security;

using BRIVOTEC.Security.Selectors;
using Common;
using System.Linq;

public static class CubeNetACLExtensions
{
    public static string ToDebugString(this CubeNetACL acl)
    {
        return "M5259-03: Access Control List:\n" + string.Join("\n",
            acl.Entries.Select(e => $"  {string.Join(" ", e.Permissions)}: {ToDebugString(e.Selector)}"));
    }
    public static string ToDebugString(ICredentialSelector selector)
    {
        // Known selector types get a readable form such as "keyid:<id>", "public" or "anonymous".
        // Any other selector falls back to its quoted ToString.
        return selector switch
        {
            X509CertificateSelector x509h => "certhash:" + x509h.CertHashString,
            KeyIdentifierCredentialSelector keyid => "keyid:" + keyid.KeyIdentifier,
            PublicCredentialSelector cpad => cpad.AllowAnonymous ? "anonymous" : "public",
            UserNameCredentialSelector name => name.UserName,
            _ => selector.ToString().SQLIDQuote()
        };
    }
}
