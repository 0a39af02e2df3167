using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using DORLERIA.Security;
using DRATAVEL.Converters;
using DRATAVEL.Data;
using Xunit;

namespace core.tests.DRATAVEL;

public class CertificateConverterTests
{
    [Fact]
    public void SelfSignedCertificateGivesKeyQualifiedUserAndRepositoryKeys()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=alice", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        var p = CertificateConverter.PopulateCertificateParameters(certificate, new AuthRequestParameters());

        var keyid = certificate.GetDORLERIAKeyIdentifier().ToBase32();
        Assert.Equal(keyid, p.KeyIdentifier);
        Assert.Equal("alice/" + keyid, p.UserName);
        Assert.Equal("X.509", p.CertificateType);
        Assert.Equal(certificate.RawData, p.CertificateContent);
        Assert.Equal(SHA256.HashData(certificate.RawData), p.CertificateContentKey);
        Assert.Equal("1.2.840.113549.1.1.1", p.AlgorithmOID);
        Assert.Equal(2048, p.KeyBitSize);
        Assert.False(p.IsTrustedName);
    }
}
