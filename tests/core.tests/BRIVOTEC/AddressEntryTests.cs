/*
 * Checks that a certificate whose key an address validation handler rejects makes AddCertificate
 * throw ApplicationException and leaves the entry without a certificate. The handler is attached
 * to the static NetworkAddressManager.AddressValidationHandler and detached in finally, so it does
 * not stay attached after the test.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Security.Data;
using Xunit;

namespace core.tests.BRIVOTEC;

public class AddressEntryTests
{
    [Fact]
    public void ACertificateWhoseNameAndKeyAreRefusedIsNotKept()
    {
        using var rsa = RSA.Create(2048);
        using var x509 = new CertificateRequest("CN=refused", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var key = NetworkAddressManager.Security.LoadPublicKey(x509);
        var certificate = NetworkAddressManager.Security.CreateCertificate(key, new Subject("refused", key));
        var entry = new AddressEntry(RandomNumberGenerator.GetBytes(32));
        // refuses this key only; every other address keeps its acceptance
        AddressValidationEventHandler refuse = (_, e) => { if (e.PublicKey.KeyIdentifier == key.KeyIdentifier) e.Reject(); else e.Accept(); };
        NetworkAddressManager.AddressValidationHandler += refuse;
        try
        {
            Assert.Throws<ApplicationException>(() => entry.AddCertificate(certificate));
        }
        finally
        {
            NetworkAddressManager.AddressValidationHandler -= refuse;
        }
        // This runs after the handler is detached and shows that the refused certificate was not
        // kept.
        Assert.Null(entry.Certificate);
    }
}
