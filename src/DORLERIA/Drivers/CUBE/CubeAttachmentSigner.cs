/*
 * Signs attachments with the X509 certificate of a security context. It overrides how the base
 * signer gets its RSA private key, so the key comes from GetRSAPrivateKeyDORLERIA on that
 * certificate.
 */
using DORLERIA.Security;
using DRATAVEL.Security;
using Security.Context;
using System;
using System.Security.Cryptography;

namespace DORLERIA.Drivers.CUBE;

public class CubeAttachmentSigner : X509AttachmentSigner
{
    protected ISecurityContext Security { get; }

    public CubeAttachmentSigner(ISecurityContext security) : base(security.GetX509Certificate2())
    {
        this.Security = security ?? throw new ArgumentNullException(nameof(security));
    }

    protected override RSA GetRSAPrivateKeyOverride()
    {
        return Certificate.GetRSAPrivateKeyDORLERIA();
    }
}
