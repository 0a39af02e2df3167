/*
 * Describes an access ticket that carries a user's identity, group names, quota and signatures,
 * together with its validity state and a way to check the signatures.
 */
using BRIVOTEC.Security.Data;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Security;

/// <summary>
/// Provides a public (and maybe abstract) interface for an access ticket
/// </summary>
public interface IContingentAccessTicket
{
    X509Certificate2? ClientCertificate { get; }
    string ContingentName { get; }

    DateTime CreatedTime { get; }
    string[] GroupNames { get; }
    QuotaAssertion Quota { get; }
    Exception? Error { get; }
    bool IsValid { get; }

    bool WasValidated { get; }
    AccessTicketSignature[] Signatures { get; }
    byte[] TicketKey { get; }
    CubeNetPublicKeyInfo UserKey { get; }
    string UserName { get; }
    /// <summary>
    /// Signature checking depends on the supplied lookup, which maps a string to a certificate or
    /// to null.
    /// </summary>
    bool ValidateSignatures(Func<string, X509Certificate2?> certlookup);
}
