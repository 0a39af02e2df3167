using Common;
using Security.ECIC;
using Security.Interfaces;
using Security.Interfaces.Certificates;
using System;

namespace Security.Certificates
{
    /// <summary>
    /// Installs a certificate issued by an authority: the issued entry is received with the
    /// requester's alpha key and the issuer's s value, accepted with the key received, validated,
    /// and kept as the certificate attribute of that key in the principal's key store.
    /// </summary>
    internal class KeyStoreCertificateInstaller
    {
        public ICertificate InstallCertificate(IServiceProvider principal, byte[] certdata, Key alpha, byte[] s)
        {
            var template = new ECICertificateFactory().Load(certdata);
            var key = template.ReceiveCertificate(principal, alpha, s);
            var certificate = template.Accept(principal, key);
            certificate.Validate(principal);
            new KeyStoreCertificateCollection(principal.GetService<IKeyStore>()).RegisterCertificate(certificate, null);
            return certificate;
        }
    }
}
