/*
 * Builds a self-signed X.509 certificate and checks that the BER parser rebuilds its DER bytes
 * exactly and finds the subject's common-name OID. It also checks that ValidateTag accepts the
 * node's own tag and throws for any other.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Serialization.BER;
using Xunit;

namespace core.tests.Serialization;

public class BERNodeTests
{
    /// <summary>
    /// Shared with other tests; the key may be RSA or ECDsa. It adds a critical CA
    /// basic-constraints extension with path length 2 and a subject key identifier, and is valid
    /// from a day ago for 30 days.
    /// </summary>
    internal static X509Certificate2 CreateCertificate(AsymmetricAlgorithm key)
    {
        var name = new X500DistinguishedName("CN=ber test");
        var request = key is RSA rsa
            ? new CertificateRequest(name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            : new CertificateRequest(name, (ECDsa)key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 2, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }

    [Fact]
    public void DerCertificateParsesAndReencodesToTheSameBytes()
    {
        using var rsa = RSA.Create(2048);
        using var cert = CreateCertificate(rsa);

        BERNode root = new BERNodeFactory().Parse(cert.RawData, new X690Parser());

        // Re-encoding the parsed tree must give exactly the bytes of the original DER encoding.
        Assert.Equal(cert.RawData, root.GetOuterBytes());
        Assert.Equal(3, root.Nodes.Count); // tbsCertificate, signatureAlgorithm, signatureValue
        // In tbsCertificate, index 5 is the subject (after version, serial, signature, issuer and
        // validity). Its first RDN set holds an attribute sequence whose first element is the
        // commonName OID.
        Assert.Equal("2.5.4.3", root.Nodes[0].Nodes[5].Nodes[0].Nodes[0].Nodes[0].GetObjectIdentifier().ToString());
        Assert.Contains("2.5.4.3", root.ToPrettyString());
    }

    [Fact]
    public void ValidateTagRejectsAnotherTag()
    {
        BERNode sequence = BERNode.CreateSequence(BERNode.CreateUTF8String("x"));

        sequence.ValidateTag(UniversalTags.SEQUENCE);
        Assert.Throws<BERException>(() => sequence.ValidateTag(UniversalTags.SET_OF));
    }
}
