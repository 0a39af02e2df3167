using DRATAVEL.Security;

namespace BRIVOTEC.Consensus.Client;

/// <summary>
/// Public client security context
/// </summary>
public interface IClientSecurityContext
{
    /// <summary>
    /// Provides a callback facility for establishing adata attachment hash patterns
    /// </summary>
    IAttachmentSigner AttachmentSigner { get; }
    /// <summary>
    /// The user's identity used for authenticating otherwide the supporting key cannot be accessed
    /// </summary>
    public string UserName { get; }
    /// <summary>
    /// The identity of the key that can be used to verify the user's identity
    /// </summary>
    public string KeyIdentifier { get; }

    /// <summary>
    /// Provides access to the user's private X509 certificate to use in authentication and and content management computations
    /// </summary>
    System.Security.Cryptography.X509Certificates.X509Certificate2? GetCertificate();
}
