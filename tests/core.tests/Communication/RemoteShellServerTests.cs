using System.Net.Sockets;
using System.Text;
using Communication.Server.RSH4581;
using Xunit;

namespace core.tests.Communication;

public class RemoteShellServerTests
{
    private class EchoShell : IShellService
    {
        public Task<RemoteShellResult> ExecuteCommand(string command)
        {
            if (command == "fail") throw new InvalidOperationException("E0000-01: failed");
            return Task.FromResult(new RemoteShellResult { Content = "ran: " + command + "\nänd", SessionTerminated = command == "exit" });
        }
    }

    private static string ReadAnswer(NetworkStream stream)
    {
        var header = new StringBuilder();
        int b;
        while ((b = stream.ReadByte()) != '\n') header.Append((char)b);
        var parts = header.ToString().Split(' ');
        var body = new byte[int.Parse(parts[1])];
        stream.ReadExactly(body);
        return parts[0] + ":" + Encoding.UTF8.GetString(body);
    }

    [Fact]
    public void CommandLinesRunThroughTheShellService()
    {
        using var server = new RemoteShellServer { Port = 0, ServiceFactory = _ => new EchoShell() };
        server.Start();

        using var client = new TcpClient();
        client.Connect(server.LocalEndPoint);
        using var stream = client.GetStream();
        stream.Write(Encoding.UTF8.GetBytes("list all\nfail\nexit\n"));

        Assert.Equal("OK:ran: list all\nänd", ReadAnswer(stream));
        Assert.StartsWith("ERR:", ReadAnswer(stream));
        Assert.Equal("BYE:ran: exit\nänd", ReadAnswer(stream));
        Assert.Equal(0, stream.Read(new byte[1]));
    }
}
