/*
 * Covers the key-store and P5191 security code. Two P5191 contexts run a handshake and derive the
 * same session key. A self-signed ECIC certificate reloads from its bytes and fails validation
 * once a byte is altered. A local file store keeps a key and its attribute after it is closed and
 * opened again.
 */
using System.Security.Cryptography;
using Security;
using Security.Configuration;
using Security.Exceptions;
using Security.Interfaces.KeyStores;
using Security.KeyStores;
using Security.P5191;
using Xunit;

namespace core.tests.Security;

public class KeyStoreTests
{
    /// <summary>
    /// Shared with EcapTests; path stays null for the volatile store and names the folder for the
    /// file store.
    /// </summary>
    internal static IKeyStore OpenStore(KeyStoreConfiguration configuration, string label, string path = null)
        => new KeyStoreFactory().CreateKeyStore(new KeyStoreParameters(configuration) { Label = label, Path = path });

    private static IP5191Context CreateContext(bool responder)
    {
        var credential = P5191Factory.CreateCredential(ECDsa.Create(ECCurve.NamedCurves.nistP256),
            new P5191CredentialAttributes { NetworkName = responder ? "responder" : "initiator", Timestamp = DateTime.UtcNow });
        var context = P5191Factory.CreateContext(credential, responder);
        // Every remote credential is accepted, so the handshake does not depend on any trust
        // decision.
        context.ValidateCredential = _ => true;
        return context;
    }

    [Fact]
    public async Task P5191InitiatorAndResponderDeriveTheSameSessionKey()
    {
        var initiator = CreateContext(false);
        var responder = CreateContext(true);

        // commitment, challenge, response, ticket
        var pdu = await initiator.Transact(null);
        // Messages alternate between responder and initiator until either one returns null.
        while (pdu != null)
        {
            pdu = await responder.Transact(pdu);
            pdu = pdu == null ? null : await initiator.Transact(pdu);
        }

        Assert.True(initiator.IsCompleted && responder.IsCompleted);
        Assert.Equal(("responder", "initiator"), (initiator.RemoteCredential.Export().Attributes.NetworkName, responder.RemoteCredential.Export().Attributes.NetworkName));
        var tweak = new byte[] { 1, 2, 3 };
        // Each side passes its own role flag with the same tweak and must get the same key;
        // changing the tweak to null must give a different key.
        Assert.Equal(initiator.DeriveSessionKey(false, tweak), responder.DeriveSessionKey(true, tweak));
        Assert.NotEqual(initiator.DeriveSessionKey(false, tweak), initiator.DeriveSessionKey(false, null));
    }

    [Fact]
    public void EcicSelfSignedCertificateReloadsAndTamperingIsRefused()
    {
        using var store = OpenStore(new DefaultVolatileKeyStoreConfiguration(), "ecic");
        var key = store.CreateStatic("device");

        var encoded = CertificateFactory.CreateSelfSignedECICertificate(store, key, "device@test.local").GetBytes();
        var loaded = CertificateFactory.LoadCertificate(encoded);
        loaded.Validate(store);

        Assert.True(loaded.IsValid);
        Assert.Equal(key.ID, loaded.GetPublicKey().ID);

        var tampered = (byte[])encoded.Clone();
        // A single byte of the signed encoding is changed, so validation must throw and leave
        // IsValid false.
        var at = Array.IndexOf(tampered, (byte)'@');
        tampered[at] = (byte)'#';
        var reloaded = CertificateFactory.LoadCertificate(tampered);
        Assert.Throws<SecurityProtocolException>(() => reloaded.Validate(store));
        Assert.False(reloaded.IsValid);
    }

    [Fact]
    public void LocalFileStoreKeepsAStaticKeyAcrossReopen()
    {
        var folder = Directory.CreateTempSubdirectory("keystore-").FullName;
        try
        {
            // The store location is passed as a file URI built from the folder path.
            var location = new Uri(folder).AbsoluteUri;
            byte[] id, exported;
            using (var store = OpenStore(new DefaultLocalFileKeyStoreConfiguration(), "device", location))
            {
                var key = store.CreateStatic("static");
                store.SetKeyAttribute(key, KeyAttribute.Certificate, new byte[] { 7, 7 });
                (id, exported) = (key.ID, store.Export(key, null));
            }

            using (var reopened = OpenStore(new DefaultLocalFileKeyStoreConfiguration(), "device", location))
            {
                var key = reopened.OpenStatic("static");
                Assert.Equal(id, key.ID);
                // The reopened key must have the same id and export to the same bytes as before
                // closing.
                Assert.Equal(exported, reopened.Export(key, null));
                Assert.Equal(new byte[] { 7, 7 }, reopened.GetKeyAttribute(key, KeyAttribute.Certificate));
                // Exactly one key carries the Certificate attribute, and it is the static key
                // created above.
                Assert.Equal(key.ID, Assert.Single(reopened.GetKeysWithAttribute(KeyAttribute.Certificate)).ID);
            }
        }
        finally
        {
            // The folder is removed even if an assertion fails.
            Directory.Delete(folder, true);
        }
    }
}
