/*
 * Builds a self-signed localhost certificate marked for server authentication and asks the PFX
 * validator whether to accept it under two policy errors. A chain error alone is accepted, while a
 * host name mismatch is refused.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DORLERIA.Security;
using Xunit;

namespace core.tests.DORLERIA;

public class PfxCertificateValidatorTests
{
    [Fact]
    public void AServerCertificateIssuedForAnotherHostNameIsRejected()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        // Valid from a day ago to a day ahead, so the validity period plays no part in the
        // outcome.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var validator = new PfxProtectionService().Validator;

        Assert.True(validator.ShouldAccept(DORLERIACertificateUsage.ServerAuthentication, certificate, null, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(validator.ShouldAccept(DORLERIACertificateUsage.ServerAuthentication, certificate, null, SslPolicyErrors.RemoteCertificateNameMismatch));
    }
}
