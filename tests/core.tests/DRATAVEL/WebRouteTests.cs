/*
 * Starts the repository web server on a free loopback port with a self-signed certificate, a VDB
 * container file and a cache directory under a fresh temp directory. Requests are sent without any
 * credentials. The constructor repeats the host's startup registration before building the server.
 * Dispose stops client and server, releases pooled connections and block devices, then deletes the
 * directory. The tests check that the anonymous user is named, how the method is chosen from path
 * or verb, and that unknown methods get a 500 carrying E4265-15.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using Common.Data;
using global::DRATAVEL;
using global::DRATAVEL.Configuration;
using global::DRATAVEL.Data;
using global::DRATAVEL.Network;
using global::DRATAVEL.Serialization;
using global::SQL2DB.BlockDevices;
using global::SQL2DB.Client;
using Serialization.S4450;
using Xunit;

namespace core.tests.DRATAVEL;

/// <summary>
/// The repository's HTTPS server on a loopback port over a new SQL2DB container and a local cache
/// directory, asked as a client without ticket or token asks it.
/// </summary>
[Collection("SQL2DB engine")]
public class WebRouteTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "cuho-" + Guid.NewGuid().ToString("N"));
    private readonly DRATAVELWebServer _server;
    private readonly HttpClient _client;

    public WebRouteTests()
    {
        Directory.CreateDirectory(Path.Combine(_directory, "cache"));
        // as the host program starts
        ObjectFactorySetup.LoadAssemblies();
        ObjectFactorySetup.Install();
        DbProviderDetector.DetectDrivers();

        // Binding port 0 and stopping at once yields a port that was free a moment ago for the
        // server to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var rsa = RSA.Create(2048);
        // Valid from a day before to a day after now, so the certificate is current even with
        // small clock differences.
        var certificate = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        _server = new DRATAVELWebServer
        {
            Address = IPAddress.Loopback,
            Port = port,
            ServerCertificate = certificate,
            ConnectionString = $"Provider=VDB;Data Source={Path.Combine(_directory, "cube.vdb")};Initial Catalog=cube;BlockDeviceDriver=cs:",
            LocalCacheDirectory = Path.Combine(_directory, "cache"),
        };
        _server.Start();

        _client = new HttpClient(new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true } })
        { BaseAddress = new Uri($"https://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(30) };
    }

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
        // Pooled connections and block devices are released before the directory holding the
        // container file is deleted.
        ConnectionPool.Instance.Clear();
        BlockDeviceManager.Cleanup();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task OptionsNamesTheUserOfTheAnonymousTicket()
    {
        var request = new HttpRequestMessage(HttpMethod.Options, "/");
        request.Headers.Add("X-CubeAPIVersion", DRATAVEL_InterfaceTypeSet.InterfaceVersion);

        var response = await _client.SendAsync(request);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("anonymous", Assert.Single(response.Headers.GetValues("X-Cube-UserName")));
        Assert.Equal("anonymous", Assert.Single(response.Headers.GetValues("X-Auth-Status")));
    }

    [Fact]
    public async Task TheFirstPathSegmentWithoutADotNamesTheMethodElseTheVerbDoes()
    {
        // The same serializer the client side uses, so request and reply bytes match the server's
        // format.
        var serializer = DRATAVELFactory.GetSerializer();

        // POST /STATUS is the STATUS method, answered in the client's binary format
        var status = await _client.PostAsync("STATUS", new ByteArrayContent(serializer.SerializeToArray(new StatusRequest())));
        Assert.Equal(HttpStatusCode.OK, status.StatusCode);
        Assert.Equal("x-application/dratavel", status.Content.Headers.ContentType?.MediaType);
        var reply = serializer.DeserializeFromStream<StatusResponse>(await status.Content.ReadAsStreamAsync());
        Assert.Equal("anonymous", reply.UPN);

        // a segment with a dot is a file name, so the verb stays the method: OPTIONS
        var options = await _client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "/a.txt"));
        Assert.Equal("anonymous", Assert.Single(options.Headers.GetValues("X-Cube-UserName")));
    }

    [Fact]
    public async Task AnUnknownMethodIsRefused()
    {
        // "FETCH" has no dot, so it is taken as the method name, and the server does not know it.
        var bysegment = await _client.PostAsync("FETCH/x", new ByteArrayContent(new byte[0]));
        Assert.Equal(HttpStatusCode.InternalServerError, bysegment.StatusCode);
        Assert.Contains("E4265-15", await bysegment.Content.ReadAsStringAsync());

        // The dotted segment is a file name, so the PATCH verb is the method, and it is refused
        // the same way.
        var byverb = await _client.SendAsync(new HttpRequestMessage(HttpMethod.Patch, "/a.txt"));
        Assert.Equal(HttpStatusCode.InternalServerError, byverb.StatusCode);
        Assert.Contains("E4265-15", await byverb.Content.ReadAsStringAsync());
    }
}
