using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using Common.Data;
using global::DORLERIA.Configuration;
using global::DORLERIA.Repositories;
using global::DORLERIA.Security;
using global::DORLERIA.Security.Data;
using global::DORLERIA.Shell;
using global::DORLERIA.Shell.Data;
using global::DORLERIA.Shell.Model;
using global::DRATAVEL.Network;
using global::DRATAVEL.Security;
using global::SQL2DB.BlockDevices;
using global::SQL2DB.Client;
using Xunit;

namespace core.tests.EndToEnd;

/// <summary>
/// The repository shell against the repository's HTTPS server: the server on a loopback port over a
/// new SQL2DB container with a self-signed repository certificate, the shell in a working folder
/// whose trust file accepts that certificate, a user made and logged in by the shell and named
/// supervisor of the server.
/// </summary>
[Collection("SQL2DB engine")]
public class ShellAgainstHostTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "e2e-" + Guid.NewGuid().ToString("N"));
    private readonly DRATAVELWebServer _server;
    private readonly DORLERIAShellProgram _shell;
    private readonly int _port;

    public ShellAgainstHostTests()
    {
        foreach (var d in new[] { "host/cache", "shell/docs", "shell/LocalCacheDirectory" })
            Directory.CreateDirectory(Path.Combine(_directory, d));
        DORLERIAConfiguration.Reset();
        DORLERIAWorkspaceManager.Clear();
        ObjectFactorySetup.LoadAssemblies();
        ObjectFactorySetup.Install();
        DbProviderDetector.DetectDrivers();

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var rsa = RSA.Create(2048);
        var certificate = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        File.WriteAllBytes(Path.Combine(_directory, "host", "repo.pfx"), certificate.Export(X509ContentType.Pfx, "secret"));

        // as the host program configures it for "-u repo.pfx:plain:secret"
        var source = HostCertificateLoader.ConvertCertificateSource("repo.pfx:plain:secret");
        source.WorkingDirectory = Path.Combine(_directory, "host");
        _server = new DRATAVELWebServer
        {
            Address = IPAddress.Loopback,
            Port = _port,
            RequireClientCertificate = true,
            ConnectionString = $"Provider=VDB;Data Source={Path.Combine(_directory, "host", "cube.vdb")};Initial Catalog=cube;BlockDeviceDriver=cs:",
            LocalCacheDirectory = Path.Combine(_directory, "host", "cache"),
        };
        _server.SetCertificateSource(source);
        _server.Start();

        // the user accepts the host's certificate by its hash in the shell's trust file
        File.WriteAllText(Path.Combine(_directory, "shell", "dorleria-trust.xml"),
            $"<Trust xmlns=\"quasadex:trust-5258\"><CertificateHash>{certificate.GetCertHashString()}</CertificateHash></Trust>");
        File.WriteAllText(Path.Combine(_directory, "shell", "docs", "a.txt"), "hello world");
        File.WriteAllText(Path.Combine(_directory, "shell", "aonsh.config"), "<configuration><appSettings>"
            + string.Concat(new[] { "SecurityDirectory", "SettingsDirectory", "ContainerLocation", "LocalCacheDirectory" }.Select(k =>
                $"<add key=\"{k}\" value=\"{Path.Combine(_directory, "shell", k)}\"/>"))
            + "</appSettings></configuration>");
        _shell = new DORLERIAShellProgram { WorkingDirectory = Path.Combine(_directory, "shell") };
        RepositoryManager.Instance.Clear();
    }

    public void Dispose()
    {
        _shell.Dispose();
        DORLERIAConfiguration.Reset();
        _server.Dispose();
        RepositoryManager.DefaultLocalCacheDirectory = null;
        RepositoryManager.Instance.Clear();
        ConnectionPool.Instance.Clear();
        BlockDeviceManager.Cleanup();
        Directory.Delete(_directory, true);
    }

    private async Task<string> Run(string command)
    {
        var result = await _shell.ExecuteAsync(new ShellCommandParameters { CommandText = command, WantOutput = true });
        Assert.True(result.Error == null, command + ": " + result.Content);
        return result.Content;
    }

    /// <summary>A user made and logged in by the shell, named supervisor of the server.</summary>
    private async Task LogInAsSupervisor()
    {
        await Run("user-create alice pw1");
        await Run("user-login alice pw1");
        _server.SetSupervisorNames(_shell.Security.UserName);
    }

    [Fact]
    public async Task TheShellConnectsPublishesAndFindsThePublication()
    {
        await LogInAsSupervisor();

        // connected, with the repository's certificate, against which its manifest is checked
        var connect = RepositoryConnectInstruction.Parse(new[] { "-d", $"https://localhost:{_port}/" });
        using (var ic = _shell.CreateInstructionContext())
            await connect.ExecuteAsync(ic);
        Assert.True(connect.Status[0].IsConnected);
        Assert.NotNull(connect.Status[0].Certificate);
        await Run($"mount file://{Path.Combine(_directory, "shell", "docs")} -f /docs");
        await Run("publish -t PublicationManifest -k greeting -d docs /docs");

        Assert.Contains("search found 1 result(s)", await Run("search greeting"));

        // republished after a change: the manifest read from the folder keeps its identifier's anchor
        await Run("write /docs/a.txt hello again");
        await Run("publish /docs");
    }

    [Fact]
    public async Task AUserFindsTheUserManifestAnotherUserPublished()
    {
        await LogInAsSupervisor();
        var alice = _shell.Security.UserName;
        await Run($"repository-connect https://localhost:{_port}/");
        await Run("publish -t UserManifest -d AliceWonder");

        // bob, with a local cache that holds none of alice's streams: they are read from the host,
        // as bob
        var cache = Path.Combine(_directory, "shell", "LocalCacheDirectory");
        Directory.Delete(cache, true);
        Directory.CreateDirectory(cache);
        await Run("user-create bob pw2");
        await Run("user-login bob pw2");
        _server.SetSupervisorNames(alice + "," + _shell.Security.UserName);
        Assert.Matches($"D4953-12: {alice} *\\|AliceWonder", await Run($"contact-lookup {alice}"));
    }

    [Fact]
    public async Task TheExportedUserIsImportedThroughTheHostAndLogsIn()
    {
        await LogInAsSupervisor();
        await Run($"repository-connect https://localhost:{_port}/");
        var code = System.Text.RegularExpressions.Regex.Match(await Run("user-export"), "transfer code '(\\d+)'").Groups[1].Value;

        // the import reads anonymously: the setup's public access, granted to the anonymous user
        using (var ic = _shell.CreateInstructionContext())
            await new RepositoryControlInstruction { Action = "public-access", AccessGroup = "anonymous" }.ExecuteAsync(ic);
        await Run($"user-import {code} -r https://localhost:{_port}/");

        // the transfer and the imported file carry the export's password, which is empty
        await Run("user-login alice");
        Assert.Contains(_shell.Security.UserName, await Run("status"));
    }

    [Fact]
    public async Task AnExportedUserIsAcquiredFromTheRepositoryItsTransferTokenNames()
    {
        await LogInAsSupervisor();
        await Run($"repository-connect https://localhost:{_port}/");
        var code = System.Text.RegularExpressions.Regex.Match(await Run("user-export"), "transfer code '(\\d+)'").Groups[1].Value;
        using var ic = _shell.CreateInstructionContext();
        await new RepositoryControlInstruction { Action = "public-access", AccessGroup = "anonymous" }.ExecuteAsync(ic);

        var transfer = new P4585CubePfxTransfer { Provider = (ISecurityTransfer)ic.Protection };
        var credential = await transfer.Acquire(new SecurityTransferToken { TransferCode = code, Location = $"https://localhost:{_port}/" });

        Assert.Equal(_shell.Security.UserName, credential.UserName);
    }

    [Fact]
    public async Task ABoundCollectionIsPurgedAndALockTakenThroughTheShellsDAVServerIsListed()
    {
        await LogInAsSupervisor();
        await Run($"repository-connect https://localhost:{_port}/");
        await Run($"mount quasadex:collection:e2e-1 -c -r https://localhost:{_port}/ -f /col");
        await Run("write /col/a.txt hello");
        await Run("push /col");
        await Run("write /col/a.txt hello again");
        await Run("push /col");
        // the replaced content is left on the host only: unretained there, none is left
        Assert.Matches(@"Unretainable\s+1\s+32\n[\s\S]*Unretainable\s+0\s+0\n", await Run("purge /col -u"));

        // the only lock a shell holds on a collection's file is one a WebDAV client takes through the
        // shell's own DAV server (aonsh --dav); the listing shows this process's locks only
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _shell.Server.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _shell.InitializeDAV();
        using var http = new HttpClient();
        var response = await http.SendAsync(new HttpRequestMessage(new HttpMethod("LOCK"), _shell.Server.Location + "col/a.txt")
        {
            Content = new StringContent("<D:lockinfo xmlns:D=\"DAV:\"><D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype></D:lockinfo>",
                System.Text.Encoding.UTF8, "application/xml"),
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("D4609-32: col/a.txt", await Run("locks"));
    }

    [Fact]
    public async Task ACollectionMountedInAnotherHomeIsPulledWithPlainPull()
    {
        await LogInAsSupervisor();
        await Run($"mount quasadex:collection:e2e-2 -c -r https://localhost:{_port}/ -f /col");
        await Run("write /col/a.txt hello");
        await Run("push /col");
        await Run("unmount /col");

        // another home: its own containers, the collection mounted bare and bound, nothing pulled yet
        DORLERIAConfiguration.ContainerLocation = Directory.CreateDirectory(Path.Combine(_directory, "home2")).FullName;
        await Run("mount quasadex:collection:e2e-2 -b -f /col");
        await Run($"replication-bind /col -r https://localhost:{_port}/");
        Assert.DoesNotContain("a.txt", await Run("ls /col"));

        await Run("pull /col");
        Assert.Contains("a.txt", await Run("ls /col"));
    }
}
