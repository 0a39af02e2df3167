/*
 * Checks the Common.X509 certificate and key helpers against the .NET cryptography types. One test
 * reads a certificate's public key info, key identifier and name parts. Two others encode RSA,
 * P-256 and P-384 keys to SubjectPublicKeyInfo and decode them back, comparing the bytes with what
 * .NET exports itself.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common.X509;
using Xunit;

namespace core.tests.Serialization;

public class CommonX509Tests
{
    [Fact]
    public void CertificateKeyIdentifierAndNamesAgreeWithDotNet()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = BERNodeTests.CreateCertificate(ec);
        // The CapiSha1 form is the SHA-1 identifier that .NET computes over the encoded public key
        // info; it serves as the reference value below.
        var capi = new X509SubjectKeyIdentifierExtension(cert.PublicKey, X509SubjectKeyIdentifierHashAlgorithm.CapiSha1, false);

        Assert.Equal(cert.PublicKey.ExportSubjectPublicKeyInfo(), cert.GetSubjectPublicKeyInfo());
        // SubjectKeyIdentifier is upper-case hex, which is why the raw bytes go through
        // Convert.ToHexString before comparing.
        Assert.Equal(capi.SubjectKeyIdentifier, Convert.ToHexString(cert.GetOuterKeyIdentifier()));
        // The lower-case "cn" still finds the common name, and a part the subject lacks gives null
        // rather than throwing.
        Assert.Equal("ber test", cert.GetRelativeDistinguishedName("cn"));
        Assert.Null(cert.GetRelativeDistinguishedName("O"));
    }

    [Fact]
    public void PublicKeyEncodingAgreesWithDotNetBothWays()
    {
        using var rsa = RSA.Create(2048);
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // Encoding must match the .NET export byte for byte for both key families.
        Assert.Equal(rsa.ExportSubjectPublicKeyInfo(), PublicKeySerializer.EncodePublicKey(rsa));
        Assert.Equal(ec.ExportSubjectPublicKeyInfo(), PublicKeySerializer.EncodePublicKey(ec));

        // Decoding yields a disposable key whose own export reproduces the input.
        using var rsa2 = PublicKeySerializer.DecodePublicKey(rsa.ExportSubjectPublicKeyInfo());
        using var ec2 = PublicKeySerializer.DecodePublicKey(ec.ExportSubjectPublicKeyInfo());
        Assert.Equal(rsa.ExportSubjectPublicKeyInfo(), rsa2.ExportSubjectPublicKeyInfo());
        Assert.Equal(ec.ExportSubjectPublicKeyInfo(), ec2.ExportSubjectPublicKeyInfo());
    }

    [Fact]
    public void PublicKeyEncodingKeepsACurveOtherThanP256()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP384);

        // The expected bytes carry the P-384 curve identifier, so an encoder that assumed P-256
        // would fail here.
        Assert.Equal(ec.ExportSubjectPublicKeyInfo(), PublicKeySerializer.EncodePublicKey(ec));

        using var ec2 = PublicKeySerializer.DecodePublicKey(PublicKeySerializer.EncodePublicKey(ec));
        Assert.Equal(ec.ExportSubjectPublicKeyInfo(), ec2.ExportSubjectPublicKeyInfo());
    }
}
