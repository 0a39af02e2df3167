using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common;

namespace Communication.Server.RSH4581;

/// <summary>
/// Serves shell services to local programs over TCP on the loopback address. Each connection gets
/// its own service from <see cref="ServiceFactory"/> and sends command lines, one per line (UTF-8,
/// ended by LF). Each command is answered by a header line "OK n", "BYE n" or "ERR n" followed by
/// n bytes of content: OK carries the service's output, BYE the output of a command that ended the
/// session (the server then closes the connection), ERR the message of a command that failed.
/// </summary>
public class RemoteShellServer : IDisposable
{
    public const int DefaultPort = 4581;

    private TcpListener _listener;
    private readonly CancellationTokenSource _stop = new CancellationTokenSource();
    private readonly List<TcpClient> _clients = new List<TcpClient>();

    /// <summary>Creates the shell service for a connection, given the client's end point.</summary>
    public Func<IPEndPoint, IShellService> ServiceFactory { get; set; }

    public void Start()
    {
        _listener = new TcpListener(IPAddress.Loopback, DefaultPort);
        _listener.Start();
        Log.Create(LogSeverity.debug).WithHeader("M4581-03: remote shell listening on " + _listener.LocalEndpoint + ".").Submit();
        _ = AcceptLoop();
    }

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception x)
            {
                Log.Create(LogSeverity.warning).WithHeader("W4581-04: remote shell accept failed: " + x.Message).Submit();
                continue;
            }

            lock (_clients)
            {
                _clients.Add(client);
            }
            _ = Serve(client);
        }
    }

    private async Task Serve(TcpClient client)
    {
        try
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
            {
                var service = ServiceFactory((IPEndPoint)client.Client.RemoteEndPoint);
                string line;

                while (!_stop.IsCancellationRequested && (line = await reader.ReadLineAsync(_stop.Token)) != null)
                {
                    string status;
                    string content;
                    try
                    {
                        var result = await service.ExecuteCommand(line);
                        status = result.SessionTerminated ? "BYE" : "OK";
                        content = result.Content;
                    }
                    catch (Exception x)
                    {
                        status = "ERR";
                        content = x.ToSummaryString();
                    }

                    var body = Encoding.UTF8.GetBytes(content ?? string.Empty);
                    var header = Encoding.ASCII.GetBytes(status + " " + body.Length + "\n");
                    await stream.WriteAsync(header, _stop.Token);
                    await stream.WriteAsync(body, _stop.Token);

                    if (status == "BYE")
                    {
                        break;
                    }
                }
            }
        }
        catch (Exception x) when (!_stop.IsCancellationRequested)
        {
            Log.Create(LogSeverity.warning).WithHeader("W4581-05: remote shell connection failed: " + x.Message).Submit();
        }
        catch (Exception)
        {
        }
        finally
        {
            lock (_clients)
            {
                _clients.Remove(client);
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener?.Stop();
        lock (_clients)
        {
            foreach (var client in _clients)
            {
                client.Dispose();
            }
            _clients.Clear();
        }
    }
}
