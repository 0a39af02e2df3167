namespace Security.Principals;

using System;
using Security.Certificates;
using Security.Interfaces;
using Security.Interfaces.Certificates;

public partial class RemotePrincipal
{
    /// <summary>
    /// As for a standalone principal, names are not trusted by the principal itself.
    /// </summary>
    public bool IsTrustedName => false;

    /// <summary>
    /// The host opens its own principal, whose private key it holds; signing and secrets go
    /// through the proxied key-store services.
    /// </summary>
    public bool HasPrivateKey
    {
        get
        {
            ValidateConnection();
            return _certificate != null;
        }
    }

    /// <summary>
    /// The certificate is installed in the remote key store through the proxied services.
    /// </summary>
    public ISecurityPrincipal InstallCertificate(byte[] cert, Key alpha, byte[] s)
    {
        ICertificate certificate = new KeyStoreCertificateInstaller().InstallCertificate(this, cert, alpha, s);
        return new StandalonePrincipal(this, certificate);
    }

    public ICertificate ValidateCertificate(ICertificate c)
    {
        if (c == null) throw new ArgumentNullException(nameof(c));
        c.Validate(this);
        return c;
    }
}
