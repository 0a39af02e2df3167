/*
 * Maps a drive to a workspace collection through WebDAV. Each connection starts its own WebDAV
 * server on localhost, then runs net.exe use to point the drive at that server's location. Connect
 * returns a private Handle holding the server and drive, and Disconnect takes that handle back to
 * remove the mapping and dispose the server. Each net.exe call becomes a task that completes with
 * the process exit code.
 */
using DORLERIA.Shell;
using DORLERIA.Shell.Data;
using DORLERIA.Web.DAV;
using Common;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DORLERIA.Drivers.DAV;

class DAVMappingProviderFactory : IDriveMappingProvider
{
    /// <summary>
    /// Disposing a handle disposes only the server; the drive mapping is removed separately in
    /// Disconnect.
    /// </summary>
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

        if (hosturi == null)
        {
            drivehost = new AONDAVWebServer(workspace, parameters.CollectionPath);
            drivehost.ServerCertificate = Shell.DORLERIADriveMapper.ServerCertificate;
            drivehost.HostName = "localhost";
            // Each mapping has its own server: it takes port 4444, or a port that is free now when
            // an earlier mapping in this process still holds 4444.
            var probe = new TcpListener(IPAddress.Loopback, 4444);
            try
            {
                probe.Start();
            }
            catch (SocketException)
            {
                probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
            }
            // The port is whichever probe started: 4444 when it is free, otherwise one the system
            // picked. The probe is stopped before the server starts so that the server can bind
            // that port.
            drivehost.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            drivehost.Start();
            hosturi = drivehost.Location;
        }

        try
        {
            // Any nonzero exit code from net.exe counts as failure. On that, or on any other
            // exception, the new server is disposed and the exception rethrown.
            if (await ConnectScript(drive, hosturi) != 0)
                throw new ApplicationException("E5263-15: network drive " + drive.Quote() + " could not be mapped to " + hosturi.Quote() + ".");
        }
        catch
        {
            drivehost?.Dispose();
            throw;
        }

        return new Handle(drivehost, drive);
    }

    public async Task Disconnect(object handle)
    {
        // The mapping is removed first, then the server held in the handle is disposed.
        if (handle is Handle drive)
        {
            await DisconnectScript(drive.Drive);
            drive.Dispose();
        }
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
        // Drops embedded double quotes and wraps the value in a pair, so X: becomes "X:" and null
        // becomes an empty quoted argument.
        return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
    }

    private Task<int> RunScript(string command)
    {
        var signal = new System.Threading.Tasks.TaskCompletionSource<int>();
        var runner = new ProcessRunner();
        runner.FileName = "net.exe";
        runner.Arguments = command;
        runner.ShowOutput = true;
        // The returned task completes with the exit code once the runner raises OnExited.
        runner.OnExited += (object sender, EventArgs args) =>
        {
            signal.SetResult(runner.Process.ExitCode);
        };
        runner.Start();
        Common.Log.Information("M5263-14: connect script " + runner.Arguments.Quote() + " ...");

        return signal.Task;
    }
}
