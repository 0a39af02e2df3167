using DORLERIA.Shell;
using DORLERIA.Shell.Data;
using DORLERIA.Web.DAV;
using Common;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DORLERIA.Drivers.DAV;

class DAVMappingProviderFactory : IDriveMappingProvider
{
    private class Handle : IDisposable
    {
        public AONDAVWebServer Host { get; }
        public string Drive { get; }

        public Handle(AONDAVWebServer drivehost, string drive)
        {
            Drive = drive;
            this.Host = drivehost;
        }

        public void Dispose()
        {
            Host?.Dispose();
        }
    }

    public string Name => "WebDAV";

    public async Task<object> Connect(IWorkspace workspace, DriveMappingParameters parameters)
    {
        string hosturi = null;
        AONDAVWebServer drivehost = null;
        var drive = parameters.MountPoint;

        Common.Log.Debug("U5263-13: connect network drive " + parameters.MountPoint.Quote() + " to " + workspace.ApplicationHostURI + " using WebDAV ...");

        // hosturi is always null at this point, so a local server is always started.
        if (hosturi == null)
        {
            drivehost = new AONDAVWebServer(workspace, parameters.CollectionPath);
            drivehost.ServerCertificate = Shell.DORLERIADriveMapper.ServerCertificate;
            drivehost.HostName = "localhost";
            // The port is fixed, so a second mapping in the same process uses the same port as the
            // first.
            drivehost.Port = 4444;
            drivehost.Start();
            // net.exe maps the drive to the server's own Location.
            hosturi = drivehost.Location;
        }

        await ConnectScript(drive, hosturi);

        return new Handle(drivehost, drive);
    }

    public async Task Disconnect(object handle)
    {
        // Only the mapping is removed; the server held in the handle is not disposed here.
        if (handle is Handle drive)
            await DisconnectScript(drive.Drive);
    }

    private Task<int> ConnectScript(string drive, string hosturi)
    {
        return RunScript("use " + QuoteArgument(drive) + " " + QuoteArgument(hosturi));
    }

    private Task<int> DisconnectScript(string drive)
    {
        return RunScript("use /d " + QuoteArgument(drive));
    }

    private static string QuoteArgument(string value)
    {
        // Embedded quotes are stripped rather than escaped, so a value cannot end the quoted
        // argument early. Null becomes an empty quoted argument.
        return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
    }

    private Task<int> RunScript(string command)
    {
        var signal = new System.Threading.Tasks.TaskCompletionSource<int>();
        var runner = new ProcessRunner();
        runner.FileName = "net.exe";
        runner.Arguments = command;
        runner.ShowOutput = true;
        runner.OnExited += (object sender, EventArgs args) =>
        {
            signal.SetResult(runner.Process.ExitCode);
        };
        runner.Start();
        Common.Log.Information("M5263-14: connect script " + runner.Arguments.Quote() + " ...");

        return signal.Task;
    }
}
