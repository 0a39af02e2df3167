/*
 * Runs repository client calls through a loopback relay. ThroughTheRelay repeats the host's
 * startup registration and creates a relay adapter. The adapter binds one endpoint for lookup and
 * for publishing and lets any credential read and write. It starts the web server with a
 * certificate loaded from a pfx file, puts a CUBE5122Server over its dispatcher with that relay
 * endpoint, and gets a client for a crrp address routed through the relay. Each test passes an
 * optional credential factory and a job, whose result is awaited for at most thirty seconds. Alice
 * opens a credential for a new user certificate and reports its name through a callback.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Security;
using Common;
using Common.Data;
using core.tests.BRIVOTEC;
using global::DRATAVEL;
using global::DRATAVEL.Data;
using global::DRATAVEL.Network;
using global::DRATAVEL.Security;
using global::SQL2DB.BlockDevices;
using global::SQL2DB.Client;
using Xunit;

namespace core.tests.EndToEnd;

/// <summary>
/// The repository client over "crrp:NAME?r=HOST:PORT": the host's CUBE.NET server and the client
/// both connect to a relay adapter on loopback that lets everybody look up and publish.
/// </summary>
[Collection("SQL2DB engine")]
public class RelayStatusTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "crrp-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        ConnectionPool.Instance.Clear();
        BlockDeviceManager.Cleanup();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task StatusIsAnsweredThroughTheRelay()
    {
        var status = await ThroughTheRelay(null, client => client.Status(new StatusRequest()));

        Assert.Contains(status.Items, i => i is RepositoryStatus);
    }

    [Fact]
    public async Task ALoggedInClientIsKnownByItsNameThroughTheRelay()
    {
        // Filled by the callback while the credential is made, before the client's call runs.
        string name = null;

        var status = await ThroughTheRelay(server => Alice(server, n => name = n), client => client.Status(new StatusRequest()));

        // The UPN in the reply must be the user of the credential the client connected with.
        Assert.Equal(name, status.UPN);
    }

    [Fact]
    public async Task ContentPutThroughTheRelayIsReadBack()
    {
        // Passing SetSupervisorNames as the callback names the credential's user supervisor of the
        // server before content is put.
        var content = await ThroughTheRelay(server => Alice(server, server.SetSupervisorNames), async client =>
        {
            var key = await client.Put(new MemoryStream("hello".ToUTF8()));
            // The key returned by Put is the one that must read the same bytes back.
            return await new StreamReader(await client.Get(key)).ReadToEndAsync();
        });

        Assert.Equal("hello", content);
    }

    private static object Alice(DRATAVELWebServer server, Action<string> named)
    {
        using var rsa = RSA.Create(2048);
        var user = new CertificateRequest("CN=alice", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The credential is opened on the server's own protection object, which is why the factory
        // receives the started server.
        var alice = server.Protection.OpenCredential(user);
        named(alice.UserName);
        return alice;
    }

    private async Task<T> ThroughTheRelay<T>(Func<DRATAVELWebServer, object> credential, Func<CubeNetClient, Task<T>> job)
    {
        Directory.CreateDirectory(Path.Combine(_directory, "cache"));
        ObjectFactorySetup.LoadAssemblies();
        ObjectFactorySetup.Install();
        DbProviderDetector.DetectDrivers();
        // a shell run earlier in this process left its address check (which accepts only keys its
        // certificate validator knows) on the process-wide address manager
        typeof(NetworkAddressManager).GetField(nameof(NetworkAddressManager.AddressValidationHandler),
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        await using var net = new LoopbackAdapters();
        var relay = net.Create("R");
        var ep = LoopbackAdapters.FreeEndpoint();
        relay.Bind(ep);
        // The same endpoint is bound twice: once plainly and once with BindAction.Publish.
        relay.Bind(ep, BindAction.Publish);
        // Public selectors with the true flag are entered for both read and write.
        relay.ACL.AddEntry(CredentialSelectorFactory.CreatePublicSelector(true), "read");
        relay.ACL.AddEntry(CredentialSelectorFactory.CreatePublicSelector(true), "write");

        using var rsa = RSA.Create(2048);
        var certificate = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Exported with the password "secret" that the source string below names.
        File.WriteAllBytes(Path.Combine(_directory, "repo.pfx"), certificate.Export(X509ContentType.Pfx, "secret"));
        var source = HostCertificateLoader.ConvertCertificateSource("repo.pfx:plain:secret");
        // The file name "repo.pfx" in the source is resolved against this working directory.
        source.WorkingDirectory = _directory;
        using var server = new DRATAVELWebServer
        {
            Address = IPAddress.Loopback,
            Port = LoopbackAdapters.FreeEndpoint().Port,
            ConnectionString = $"Provider=VDB;Data Source={Path.Combine(_directory, "cube.vdb")};Initial Catalog=cube;BlockDeviceDriver=cs:",
            LocalCacheDirectory = Path.Combine(_directory, "cache"),
        };
        // The certificate comes from the source rather than a ServerCertificate property, as the
        // host configures it.
        server.SetCertificateSource(source);
        server.Start();
        // as the host starts it for Protocols crrp and CubeNetRelayEndpoints
        using var cubenet = new CUBE5122Server(server.Dispatcher);
        cubenet.AddRelayEndpoints(new[] { ep.ToString() });
        cubenet.Start();

        // The credential factory runs only now, after Start; with no factory the client gets null
        // as its credential.
        var client = (CubeNetClient)DRATAVELFactory.GetClient($"crrp:localhost?r={ep}", credential?.Invoke(server));
        // The client accepts only the certificate made above, matched by thumbprint.
        client.CertificateValidator = c => c.Thumbprint == certificate.Thumbprint;

        // WaitAsync limits how long the test waits for the job; it does not cancel the job itself.
        return await job(client).WaitAsync(TimeSpan.FromSeconds(30));
    }
}
