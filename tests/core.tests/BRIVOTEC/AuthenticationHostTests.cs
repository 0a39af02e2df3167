using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BRIVOTEC.Security;
using Xunit;

namespace core.tests.BRIVOTEC;

public class AuthenticationHostTests
{
    /// <summary>
    /// A self-signed client certificate is taken (its user name carries its key identifier); one
    /// from an issuer outside the trusted roots would carry the bare name it claims.
    /// </summary>
    [Fact]
    public void AClientCertificateFromAnIssuerOutsideTheTrustedRootsIsRefused()
    {
        IAuthenticationProtocolHost host = new AuthenticationHost(null);
        using var carsa = RSA.Create(2048);
        var careq = new CertificateRequest("CN=Unknown Authority", carsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        careq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = careq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=alice", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var issued = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(10), new byte[] { 1, 2, 3, 4 });
        using var own = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(10));

        Assert.False(host.Validate(issued, "contingent-client"));
        Assert.True(host.Validate(own, "contingent-client"));
    }
}
