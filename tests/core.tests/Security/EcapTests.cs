/*
 * Creates a client and a server principal, each with a self-signed certificate in its own volatile
 * key store, and passes messages between them until one side has nothing more to send. Both sides
 * must end up ready.
 */
using Common;
using Security;
using Security.Configuration;
using Security.Interfaces;
using Xunit;

namespace core.tests.Security;

public class EcapTests
{
    private static ISecurityPrincipal CreatePrincipal(string name)
    {
        var store = KeyStoreTests.OpenStore(new DefaultVolatileKeyStoreConfiguration(), name);
        var certificate = CertificateFactory.CreateSelfSignedECICertificate(store, store.CreateStatic(name), name + "@test.local");
        return PrincipalFactory.CreateCertificatePrincipal(store, certificate);
    }

    [Fact]
    public void InMemoryClientAndServerExchangeReachesReady()
    {
        // The object factory is loaded and installed before any principal is created.
        ObjectFactorySetup.LoadAssemblies(_ => true);
        ObjectFactorySetup.Install();
        var client = ((ISecurityProtocolClientFactory)CreatePrincipal("client")).CreateClient();
        var server = ((ISecurityProtocolServerFactory)CreatePrincipal("server")).CreateServer();

        var exchanged = 0;
        // Each client message goes to the server and its reply back to the client, until either
        // side returns null; exchanged counts these rounds, and more than one is required.
        for (var m = client.Start(); m != null; exchanged++)
        {
            m = server.Process(m);
            m = m == null ? null : client.Process(m);
        }

        Assert.Equal((SecurityProtocolDisposition.ready, SecurityProtocolDisposition.ready), (client.Disposition, server.Disposition));
        Assert.True(exchanged > 1);
    }
}
