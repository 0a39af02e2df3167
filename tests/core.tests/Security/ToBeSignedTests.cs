/*
 * Builds a minimal certificate body and checks that each validity date picks its time encoding by
 * year.
 */
using System.Security.Cryptography;
using Security.Methods.Signature;
using Security.X500;
using Security.X509;
using Xunit;

namespace core.tests.Security;

public class ToBeSignedTests
{
    [Fact]
    public void ValidityFrom2050IsWrittenAsGeneralizedTime()
    {
        using var rsa = RSA.Create(2048);
        var tbs = new ToBeSigned
        {
            SerialNumber = new byte[] { 1 }, SignatureAlgorithm = new RSASHA256SignatureMethod(),
            Issuer = DistinguishedName.Parse("CN=ca"), Subject = DistinguishedName.Parse("CN=ca"),
            KeyInfo = PublicKeyInfo.CreateFromAlgorithm(rsa),
            NotBefore = new DateTime(2024, 1, 1), NotAfter = new DateTime(2060, 1, 1),
        };

        // The fifth child of the encoded body is read as the validity pair: not-before, then
        // not-after.
        var times = tbs.ToNode().Nodes[4];

        Assert.Equal(new DateTime(2024, 1, 1), times.Nodes[0].GetUTCTime());
        // The 2060 end date falls past 2049, so it must read back as GeneralizedTime.
        Assert.Equal(new DateTime(2060, 1, 1), times.Nodes[1].GetGeneralizedTime());
    }
}
