using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common;
using Common.Data;
using Communication.Client.WebSocket;
using Communication.Server.RSH4581;
using global::DORLERIA.Configuration;
using global::DORLERIA.Shell;
using global::DRATAVEL.Network;
using global::DRATAVEL.Security;
using global::SQL2DB.BlockDevices;
using global::SQL2DB.Client;
using Xunit;

namespace core.tests.DRATAVEL;

/// <summary>
/// The publisher service (RepositoryServices cube/people-4981) as the host configures it: created by
/// the dispatcher of a host named localhost whose database lies in a plain folder, as cuho keeps it,
/// its diagnostic shell on (--rsh), then initialized: its workspace, in a container, connects to the
/// host and the diagnostic shell answers on the loopback port.
/// </summary>
[Collection("SQL2DB engine")]
public class PublisherServiceTests
{
    [Fact]
    public async Task ThePublisherInitializesAgainstItsHostAndItsDiagnosticShellAnswers()
    {
        var directory = Path.Combine(Path.GetTempPath(), "pub-" + Guid.NewGuid().ToString("N"));
        foreach (var d in new[] { "cache", "Database" })
            Directory.CreateDirectory(Path.Combine(directory, d));
        DORLERIAConfiguration.Reset();
        DORLERIAConfiguration.ContainerLocation = DORLERIAConfiguration.SecurityDirectory = DORLERIAConfiguration.SettingsDirectory = directory;
        DORLERIAWorkspaceManager.Clear();
        ObjectFactorySetup.LoadAssemblies();
        ObjectFactorySetup.Install();
        DbProviderDetector.DetectDrivers();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var rsa = RSA.Create(2048);
        var certificate = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        File.WriteAllBytes(Path.Combine(directory, "repo.pfx"), certificate.Export(X509ContentType.Pfx, "secret"));
        var source = HostCertificateLoader.ConvertCertificateSource("repo.pfx:plain:secret");
        source.WorkingDirectory = directory;
        var server = new DRATAVELWebServer
        {
            HostName = "localhost",
            Address = IPAddress.Loopback,
            Port = port,
            RequireClientCertificate = true,
            ConnectionString = $"Provider=VDB;Data Source={Path.Combine(directory, "Database")};Initial Catalog=cube",
            LocalCacheDirectory = Path.Combine(directory, "cache"),
        };
        // the machine trusts the host's certificate (for cuho: SSL_CERT_FILE; here the user's root
        // store, and its hash where the platform does not honour that store); the callbacks replace
        // any an earlier test's shell left, as in a new host process no shell judges certificates
        WebSocketPool.Instance.CertificateValidator = ServicePointManager.ServerCertificateValidationCallback =
            (_, c, _, _) => c?.GetCertHashString() == certificate.GetCertHashString();
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        using var root = X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert));
        roots.Add(root);
        try
        {
            server.SetCertificateSource(source);
            server.Start();
            var publisher = server.Dispatcher.Publisher;
            publisher.EnableDiagnosticShell = true;
            await publisher.Initialize();

            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, RemoteShellServer.DefaultPort);
            using var stream = client.GetStream();
            stream.Write(Encoding.UTF8.GetBytes("status\nexit\n"));
            // each answer is a header line "OK n" or "BYE n" and n bytes; the server closes after BYE
            var answers = new StreamReader(stream).ReadToEnd();
            Assert.StartsWith("OK ", answers);
            Assert.Contains($"Username = \"{publisher.PublisherActor.UserName}\"", answers);
            Assert.EndsWith("BYE 0\n", answers);
        }
        finally
        {
            roots.Remove(root);
            server.Dispose();
            DORLERIAConfiguration.Reset();
            ConnectionPool.Instance.Clear();
            BlockDeviceManager.Cleanup();
            Directory.Delete(directory, true);
        }
    }
}
