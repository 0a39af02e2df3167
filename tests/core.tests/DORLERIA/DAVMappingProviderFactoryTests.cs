/*
 * Tests the WebDAV drive mapping provider on a Unix host with a shell script named net.exe placed
 * first on PATH, so that mapping fails only for F:. Each test gets a fresh workspace and provider.
 * The constructor installs the object factory and the script, and Dispose restores PATH before
 * deleting the folder. The tests cover two mappings held at once, a failing mapping command, and
 * that Disconnect stops the drive's server from listening.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Common;
using DORLERIA.Collections;
using DORLERIA.Drivers.DAV;
using DORLERIA.Shell.Data;
using Xunit;

namespace core.tests.DORLERIA;

/// <summary>
/// The WebDAV drive mapping over a workspace, with a drive mapper "net.exe" first on the PATH that
/// maps every drive but "F:".
/// </summary>
public sealed class DAVMappingProviderFactoryTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("davmap").FullName;
    /// <summary>
    /// Saved so Dispose can restore it, since PATH is process-wide and every test in the process
    /// sees the change.
    /// </summary>
    private readonly string _path = Environment.GetEnvironmentVariable("PATH");
    private readonly DORLERIAWorkspace _workspace = new DORLERIAWorkspace();
    private readonly DAVMappingProviderFactory _provider = new DAVMappingProviderFactory();

    public DAVMappingProviderFactoryTests()
    {
        ObjectFactorySetup.LoadAssemblies();
        ObjectFactorySetup.Install();
        var mapper = Path.Combine(_folder, "net.exe");
        // The script exits with status 2 when its second argument is F:, and with 0 otherwise.
        File.WriteAllText(mapper, "#!/bin/sh\n[ \"$2\" = \"F:\" ] && exit 2\nexit 0\n");
        // Without the execute bit the script could not be started as a program.
        File.SetUnixFileMode(mapper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Prepending puts this folder ahead of any other net.exe on PATH.
        Environment.SetEnvironmentVariable("PATH", _folder + Path.PathSeparator + _path);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        _workspace.Dispose();
        Directory.Delete(_folder, true);
    }

    private Task<object> Connect(string drive) => _provider.Connect(_workspace, new DriveMappingParameters { MountPoint = drive });

    [Fact]
    public async Task TwoDrivesMappedAtOnceEachHaveTheirServer()
    {
        var first = await Connect("X:");
        try
        {
            // Y: is mapped while X: is still held, so the second mapping must not clash with the
            // first.
            var second = await Connect("Y:");
            ((IDisposable)second).Dispose();
        }
        finally
        {
            ((IDisposable)first).Dispose();
        }
    }

    [Fact]
    public async Task AFailedMappingCommandFailsTheConnect()
    {
        await Assert.ThrowsAsync<ApplicationException>(() => Connect("F:"));
    }

    [Fact]
    public async Task DisconnectStopsTheDrivesServer()
    {
        var handle = await Connect("X:");
        // Host is read through reflection because the handle is typed only as object; its Location
        // gives the port that the drive's server listened on.
        var location = new Uri(((global::DORLERIA.Web.DAV.AONDAVWebServer)handle.GetType().GetProperty("Host").GetValue(handle)).Location);

        await _provider.Disconnect(handle);

        using var client = new TcpClient();
        // Once the server is stopped nothing listens on that port, so the connection is refused.
        Assert.Throws<SocketException>(() => client.Connect(IPAddress.Loopback, location.Port));
        ((IDisposable)handle).Dispose();
    }
}
