/*
 * Both tests pair two loopback adapters, A and B, that are connected to each other. The first
 * checks that an authenticated client on B finds a service published on A, gets its response back,
 * and is seen by the service under its own network name. The second checks that a socket proxy
 * forwarder on B carries TCP bytes through a stub on A to a local echo server and back. The third
 * checks that the forwarded TCP connection is closed when the stub's destination has no listener.
 * Each test builds its own adapters under await using, so they are disposed when the test ends.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BRIVOTEC.Components;
using BRIVOTEC.Components.SocketProxy;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using Xunit;

namespace core.tests.BRIVOTEC;

public class ClientComponentTests
{
    /// <summary>
    /// Reads the whole request body, upper-cases it and writes it into the response. Peer holds the
    /// network name from the session certificate's subject when the session is authenticated, and
    /// null otherwise, so the first test can check who called.
    /// </summary>
    private class UpperCaseService : AuthenticatedService
    {
        public string Peer;

        public UpperCaseService(INetworkAdapter adapter) : base(adapter)
        {
        }

        protected override bool OnRelayRequestReceived(RelayMessage request)
        {
            var session = SAM.AcquireSession(request.Recipient, request.Sender, true);
            Peer = session?.IsAuthenticated == true ? session.Certificate?.Subject?.NetworkName : null;
            var text = new StreamReader(request.Body).ReadToEnd();
            var response = RelayMessage.CreateResponse(request);
            response.Timestamp = global::Common.UniqueTimeSource.GetUniqueTime();
            Send(response);
            response.Body.Write(Encoding.UTF8.GetBytes(text.ToUpperInvariant()));
            response.Body.Flush();
            return true;
        }
    }

    /// <summary>
    /// Only sets the service name to look up; Connect(false) must then resolve it, as the assertion
    /// on ServiceAddress checks.
    /// </summary>
    private class Client : AuthenticatedClient
    {
        public Client(INetworkAdapter adapter, string servicename) : base(adapter)
        {
            ServiceName = servicename;
        }
    }

    [Fact]
    public async Task AnAuthenticatedClientRequestReachesItsServiceAndTheResponseReturns()
    {
        await using var net = new LoopbackAdapters();
        var a = net.Create("A");
        var b = net.Create("B");
        LoopbackAdapters.Connect(a, b);

        var service = net.Add(new UpperCaseService(a));
        await service.ServicePublishAsync("upper-service");

        var client = net.Add(new Client(b, "upper-service"));
        await client.Connect(false);
        Assert.True(client.IsConnected);
        Assert.Equal(service.Address, client.ServiceAddress);

        // "hello service" must come back as "HELLO SERVICE". Peer must equal the client's network
        // name, which shows that the service saw an authenticated session from B.
        var reply = await ((INetworkClientNode)client).TransactStream(new MemoryStream(Encoding.UTF8.GetBytes("hello service")));
        Assert.Equal("HELLO SERVICE", new StreamReader(reply).ReadToEnd());
        Assert.Equal(client.Address.NetworkName, service.Peer);
    }

    [Fact]
    public async Task ASocketProxyCarriesBytesToAnEchoServerBehindTheStubAndBack()
    {
        await using var net = new LoopbackAdapters();
        var a = net.Create("A");
        var b = net.Create("B");
        LoopbackAdapters.Connect(a, b);

        // Port 0 lets the operating system pick a free port. The task accepts one connection and
        // copies its stream back into itself.
        var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        _ = Task.Run(async () =>
        {
            using var c = await echo.AcceptTcpClientAsync();
            await c.GetStream().CopyToAsync(c.GetStream());
        });

        net.Add(new SocketProxyStub(a, "echo-service")).Start();
        var local = LoopbackAdapters.FreeEndpoint();
        // The forwarder takes connections on the free local endpoint on B and is given the echo
        // server's endpoint as its destination string.
        net.Add(new SocketProxyForwarder(b, "echo-service", local, echo.LocalEndpoint.ToString())).Start();

        using var tcp = new TcpClient();
        await tcp.ConnectAsync(local);
        var sent = Encoding.UTF8.GetBytes("bytes through the proxy");
        await tcp.GetStream().WriteAsync(sent);
        var got = new byte[sent.Length];
        // The 20-second token bounds the wait, so a lost reply fails the test instead of hanging
        // it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await tcp.GetStream().ReadExactlyAsync(got, timeout.Token);
        Assert.Equal(sent, got);
        echo.Stop();
    }

    [Fact]
    public async Task AForwardedConnectionIsClosedWhenTheStubCannotReachItsDestination()
    {
        await using var net = new LoopbackAdapters();
        var a = net.Create("A");
        var b = net.Create("B");
        LoopbackAdapters.Connect(a, b);

        net.Add(new SocketProxyStub(a, "closed-service")).Start();
        var local = LoopbackAdapters.FreeEndpoint();
        // A second free endpoint has no listener, so the stub's destination cannot be reached.
        net.Add(new SocketProxyForwarder(b, "closed-service", local, LoopbackAdapters.FreeEndpoint().ToString())).Start();

        using var tcp = new TcpClient();
        await tcp.ConnectAsync(local);
        await tcp.GetStream().WriteAsync(Encoding.UTF8.GetBytes("nobody listens"));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var count = 0;
        // A zero-byte read and an IOException both leave count at 0, so one assertion covers an
        // orderly close and a reset. A timeout throws and fails the test.
        try
        {
            count = await tcp.GetStream().ReadAsync(new byte[16], timeout.Token);
        }
        catch (IOException)
        {
        }
        Assert.Equal(0, count);
    }
}
