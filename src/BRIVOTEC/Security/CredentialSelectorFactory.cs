/*
 * Turns credential objects and text tokens into ICredentialSelector instances, and turns
 * credentials into the CredentialSelectionParameters that selectors test against. GetSelectorFor
 * picks a typed CreateSelector overload by the argument's runtime type. ParseSelector handles the
 * tokens of the ACL text format. GetSelectionParameters is the other half of matching: CubeNetACL
 * calls it once per lookup and gives the result to each selector. All members are static and share
 * no state.
 */
namespace BRIVOTEC.Security;

using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Selectors;
using Common;
using System;
using System.Security.Cryptography.X509Certificates;

public static class CredentialSelectorFactory
{
    public static ICredentialSelector GetSelectorFor(object argument)
    {
        switch (argument)
        {
            // A public key is matched by its KeyIdentifier alone; the attached key certificate
            // does not affect the selector.
            case CubeNetPublicKeyInfo publickey: return CreateSelector(publickey);
            case X509Certificate2 cert: return CreateSelector(cert);
            // Type patterns never match null, so a null argument reaches this case and raises
            // ArgumentNullException instead of the generic ArgumentException.
            case null: throw new ArgumentNullException(nameof(argument));
            default:
                throw new ArgumentException(@$"E5198-14: unable to create a credential selector from [{argument.GetType().FullName}].");
        }
    }
    public static ICredentialSelector CreateSelector(CubeNetPublicKeyInfo publickey)
    {
        return new KeyIdentifierCredentialSelector(publickey.KeyIdentifier);
    }
    public static ICredentialSelector CreateSelector(X509Certificate2 cert)
    {
        return new X509CredentialSelector(cert);
    }
    public static ICredentialSelector CreatePublicSelector(bool anonymous = false)
    {
        return new PublicCredentialSelector(anonymous);
    }
    public static ICredentialSelector CreateCertificateHashSelector(string certhash)
    {
        return new X509CertificateSelector(certhash);
    }
    public static ICredentialSelector CreateKeyIdentifierSelector(string keyid)
    {
        return new KeyIdentifierCredentialSelector(keyid);
    }
    public static ICredentialSelector CreateUserNameSelector(string username)
    {
        return new UserNameCredentialSelector(username);
    }
    /// <summary>
    /// Builds the parameter set that ICredentialSelector.IsMember is called with. Any field a case
    /// does not assign keeps the value it has in a newly constructed CredentialSelectionParameters.
    /// </summary>
    public static CredentialSelectionParameters GetSelectionParameters(object argument)
    {
        CredentialSelectionParameters selpar = new();
        switch (argument)
        {
            case CubeNetPublicKeyInfo publickey:
                selpar.KeyIdentifier = publickey.KeyIdentifier;
                // QualifiedName is derived only when the public key carries a certificate,
                // otherwise it is set to null.
                selpar.QualifiedName = publickey.KeyCertificate == null ? null : CubeNetSecurityConverter.GetQualifiedUserName(publickey.KeyCertificate);
                break;
            // An existing parameter object is returned as the same instance, so CubeNetACL can
            // pass parameters back through this method when it asks a parent list.
            case CredentialSelectionParameters selparrg: selpar = selparrg; break;
            case CubeNetCertificate certificate:
                // A certificate supplies the subject's key identifier and network name.
                // QualifiedName is left unset.
                selpar.KeyIdentifier = certificate.Subject.PublicKey.KeyIdentifier;
                selpar.NetworkName = certificate.Subject.NetworkName;
                break;
            case null: throw new ArgumentNullException(nameof(argument));
            default:
                throw new ArgumentException(@$"E5198-16: unable to create credential parameters from [{argument}.");
        };
        return selpar;
    }
    /// <summary>
    /// Cases are tried in order. The reserved words "public" and "anonymous" come first. Then come
    /// e-mail names, host names and qualified user names, and all three yield a user name selector.
    /// Any other token throws NotSupportedException.
    /// </summary>
    public static ICredentialSelector ParseSelector(string argument)
    {
        return argument switch
        {
            "public" => CreatePublicSelector(anonymous: false),
            "anonymous" => CreatePublicSelector(anonymous: true),
            _ when Common.NameValidation.ValidateEmailName(argument) => CreateUserNameSelector(argument),
            _ when Common.NameValidation.ValidateHostName(argument) => CreateUserNameSelector(argument),
            _ when IsQualifiedUserName(argument) => CreateUserNameSelector(argument),
            _ => throw new NotSupportedException($"E5260-02: selector argument {argument.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.")
        };
    }
    /// <summary>
    /// Word characters and dots, a slash, then uppercase letters or digits, with case-sensitive
    /// matching. "ops.team/A1B2" matches, while "ops/ab1" fails on its lowercase suffix.
    /// </summary>
    private static bool IsQualifiedUserName(string argument)
    {
        return System.Text.RegularExpressions.Regex.IsMatch(argument, @"^([\w\.]+)/([0-9A-Z]+)$");
    }
}
