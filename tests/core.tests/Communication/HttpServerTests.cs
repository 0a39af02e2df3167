/*
 * Tests HttpServer over TLS on loopback through LoopbackHttpsServer, which takes a free port,
 * makes a self-signed certificate valid for two days and maps one handler on "/". EchoHandler
 * covers GET with a decoded path and query, POST echo with a chunked reply, a thrown exception,
 * and a WebSocket upgrade handed to EchoService. Further tests cover a throwing call handler,
 * disposing during start, and a raw chunked request with a chunk extension. The last test checks
 * the client WebSocket's fragmenting against a hand-written peer on a plain TCP listener.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Communication.Interfaces;
using Communication.Server.HTTP;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.WebSockets;
using Xunit;

namespace core.tests.Communication;

/// <summary>
/// An HTTPS server on a loopback port with a self-signed certificate and one handler on "/".
/// </summary>
public sealed class LoopbackHttpsServer : IDisposable
{
    public HttpServer Server { get; }
    public int Port { get; }

    public LoopbackHttpsServer(object handler)
    {
        // Gets a free port from a listener on port 0, then releases it so HttpServer can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from one day before to one day after now, so small clock differences cannot make
        // it not yet valid or expired.
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        Server = new HttpServer { Address = IPAddress.Loopback, Port = Port, ServerCertificate = certificate };
        Server.AddHandlerMapping("/", handler);
        Server.Start();
    }

    public HttpClient CreateClient() =>
        new HttpClient(new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true } })
        { BaseAddress = new Uri($"https://127.0.0.1:{Port}/"), Timeout = TimeSpan.FromSeconds(20) };

    public void Dispose() => Server.Dispose();
}

public class HttpServerTests
{
    /// <summary>
    /// Answers with the method and path, or, asked to upgrade, hands the connection to an echo
    /// web-socket service the way the repository host does.
    /// </summary>
    private sealed class EchoHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContextBase context)
        {
            // Any Upgrade header triggers the switch. The connect data is extracted, the socket is
            // handed to a new EchoService, and then the connect is confirmed, in that order.
            if (context.Request.Headers["Upgrade"] != null)
            {
                var connect = context.ConnectExtract();
                ((IRawSocketContext)context).SwitchToRawMode(new EchoService(), null);
                context.ConnectConfirm(connect);
            }
            else if (context.Request.Path == "/fail")
            {
                // Lets the tests see how the server answers a handler exception.
                throw new InvalidOperationException("handler failed");
            }
            else if (context.Request.HttpMethod == "POST")
            {
                // The request content back, reversed, in one write; above 64 KiB the server
                // sends it chunked.
                var content = new System.IO.MemoryStream();
                context.Request.InputStream.CopyTo(content);
                var bytes = content.ToArray();
                Array.Reverse(bytes);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                context.Response.ContentType = "text/plain";
                // Writes the method, the decoded path and the q value. A missing q adds nothing
                // after the trailing space, which gives "GET /again " in the first test.
                context.Response.Write(context.Request.HttpMethod + " " + context.Request.Path + " " + context.Request.QueryString["q"]);
            }
        }
    }

    private sealed class ThrowingCallHandler : IWebHandlerCall
    {
        public string Prefix { get; set; }

        /// <summary>
        /// Always throws, so the server's handling of a failing call handler is what gets observed.
        /// </summary>
        public void Process(IHttpCallContext call) => throw new InvalidOperationException("call handler failed");
    }

    /// <summary>
    /// Disposed from within its own start, so the dispose is handled while the server is still
    /// starting with its listener already bound.
    /// </summary>
    private sealed class DisposedWhileStartingServer : HttpServer
    {
        protected override void OnBeforeStart()
        {
            // The base step runs first, so the listener is already bound when Dispose runs.
            base.OnBeforeStart();
            Dispose();
        }
    }

    private sealed class EchoService : IRawSocketService
    {
        public event EventHandler Closed;

        public void Start(IRawSocketContext context, object parameter)
        {
            var ws = new WebSocketProtocol(context);
            // Runs on a pool thread so Start returns at once. It reads once, up to 256 bytes,
            // writes the same bytes back and flushes, so each connection echoes one message.
            Task.Run(() =>
            {
                var buffer = new byte[256];
                int count = ws.Read(buffer, 0, buffer.Length);
                ws.Write(buffer, 0, count);
                ws.Flush();
            });
        }

        /// <summary>
        /// Raises Closed when the server stops the raw-mode connection.
        /// </summary>
        public void Stop(IRawSocketContext context) => Closed?.Invoke(this, EventArgs.Empty);
    }

    [Fact]
    public async Task HttpsGetIsAnsweredByTheMappedHandler()
    {
        using var server = new LoopbackHttpsServer(new EchoHandler());
        using var client = server.CreateClient();

        // %20 in the path must arrive decoded as a space, and q=1 must be read from the query
        // string.
        var response = await client.GetAsync("files/a%20b.txt?q=1");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("text/plain", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal("GET /files/a b.txt 1", await response.Content.ReadAsStringAsync());

        // A second request on the kept-alive connection.
        Assert.Equal("GET /again ", await client.GetStringAsync("again"));
    }

    [Fact]
    public async Task PostedContentIsReadAndALargeAnswerArrivesChunkedAndWhole()
    {
        using var server = new LoopbackHttpsServer(new EchoHandler());
        using var client = server.CreateClient();
        // 200000 bytes is more than the 64 KiB (65536) EchoHandler mentions, so the reply must be
        // chunked. Random(7) makes the content the same on every run.
        var body = new byte[200000];
        new Random(7).NextBytes(body);

        var response = await client.PostAsync("upload", new ByteArrayContent(body));
        var answer = await response.Content.ReadAsByteArrayAsync();

        Assert.True(response.Headers.TransferEncodingChunked);
        // Reversing the answer again must give back the posted body.
        Array.Reverse(answer);
        Assert.Equal(body, answer);
    }

    [Fact]
    public async Task ChunkedPostWithAChunkExtensionIsReadWhole()
    {
        using var server = new LoopbackHttpsServer(new EchoHandler());
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, server.Port);
        using var ssl = new System.Net.Security.SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync("localhost");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        // One 5-byte chunk with the extension ";part=1", then the terminating zero chunk. The
        // server must skip the extension and read "hello".
        var request = "POST /upload HTTP/1.1\r\nHost: localhost\r\nTransfer-Encoding: chunked\r\n\r\n5;part=1\r\nhello\r\n0\r\n\r\n";
        await ssl.WriteAsync(Encoding.ASCII.GetBytes(request), timeout.Token);

        var answer = new StringBuilder();
        var buffer = new byte[4096];
        int count;
        // Reads until the reversed text "olleh" appears or the stream ends, with the 20-second
        // token bounding every read.
        while (!answer.ToString().Contains("olleh") && (count = await ssl.ReadAsync(buffer, timeout.Token)) > 0)
            answer.Append(Encoding.ASCII.GetString(buffer, 0, count));
        Assert.StartsWith("HTTP/1.1 200", answer.ToString());
        Assert.Contains("olleh", answer.ToString());
    }

    [Fact]
    public async Task FailingHandlerIsAnswered500AndTheConnectionClosed()
    {
        using var server = new LoopbackHttpsServer(new EchoHandler());
        using var client = server.CreateClient();

        var response = await client.GetAsync("fail");
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        // The 500 carries Connection: close. The next GET shows that a new connection is opened
        // and served.
        Assert.True(response.Headers.ConnectionClose);
        Assert.Equal("GET /next ", await client.GetStringAsync("next"));
    }

    [Fact]
    public async Task WebSocketUpgradeEchoesAMessage()
    {
        using var server = new LoopbackHttpsServer(new EchoHandler());
        using var ws = new ClientWebSocket();
        ws.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        // Any path is answered this way, since the handler looks only at the Upgrade header.
        await ws.ConnectAsync(new Uri($"wss://127.0.0.1:{server.Port}/ws"), timeout.Token);
        await ws.SendAsync(Encoding.UTF8.GetBytes("hello socket"), WebSocketMessageType.Text, true, timeout.Token);

        var buffer = new byte[256];
        var received = await ws.ReceiveAsync(buffer, timeout.Token);
        Assert.Equal(WebSocketMessageType.Text, received.MessageType);
        Assert.Equal("hello socket", Encoding.UTF8.GetString(buffer, 0, received.Count));
    }

    [Fact]
    public async Task FailingCallHandlerIsAnswered500()
    {
        using var server = new LoopbackHttpsServer(new ThrowingCallHandler());
        using var client = server.CreateClient();
        // Lowered to 10 seconds, so a server that never answers fails the test sooner.
        client.Timeout = TimeSpan.FromSeconds(10);

        var response = await client.GetAsync("call");
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
    }

    [Fact]
    public async Task DisposeWhileStartingFailsTheStartAndReleasesThePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var server = new DisposedWhileStartingServer { Address = IPAddress.Loopback, Port = port };
        // Start runs on a pool thread and must end with ObjectDisposedException within 10 seconds.
        var start = Task.Run(server.Start);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => start.WaitAsync(TimeSpan.FromSeconds(10)));

        // Binding the same port again only succeeds if the disposed server closed its listener.
        probe = new TcpListener(IPAddress.Loopback, port);
        probe.Start();
        probe.Stop();
    }

    [Fact]
    public async Task ClientWebSocketSendsAMessageInPartsAsFragments()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using var ws = new global::Communication.Client.WebSocket.ClientWebSocket(
                new global::Communication.Client.WebSocket.WebSocketConnectParameters { Location = $"ws://127.0.0.1:{port}/" });
            // ConnectAsync is started before the accept, so the client's upgrade request can be
            // read from the accepted socket.
            var connect = ws.ConnectAsync();
            using var peer = await listener.AcceptTcpClientAsync();
            var stream = peer.GetStream();
            stream.ReadTimeout = 10000;

            var upgrade = new StringBuilder();
            var buffer = new byte[4096];
            // Reads until the blank line that ends the request headers.
            while (!upgrade.ToString().Contains("\r\n\r\n"))
                upgrade.Append(Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
            var key = Regex.Match(upgrade.ToString(), "Sec-WebSocket-Key: (.*)\r\n").Groups[1].Value;
            // The accept value is base64 of SHA-1 over the client key joined to the fixed
            // WebSocket GUID, as the handshake requires.
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
            await connect;

            var text = global::Communication.Client.WebSocket.WebSocketMessageType.Text;
            // "hel" sent with endOfMessage false, then "lo" with true, must go out as a text frame
            // without FIN followed by a final continuation frame.
            await ws.SendAsync(Encoding.ASCII.GetBytes("hel"), text, false, CancellationToken.None);
            await ws.SendAsync(Encoding.ASCII.GetBytes("lo"), text, true, CancellationToken.None);

            // Two masked frames: 2 header bytes, 4 mask bytes, then 3 and 2 payload bytes.
            var frames = new byte[6 + 3 + 6 + 2];
            // A read can return fewer bytes than asked for, so the loop runs until all 17 bytes
            // have arrived.
            for (int offset = 0; offset < frames.Length; )
                offset += stream.Read(frames, offset, frames.Length - offset);
            Assert.Equal(0x01, frames[0]); // text, not final
            // The second frame starts at 2 + 4 + 3 = 9.
            Assert.Equal(0x80, frames[9]); // continuation, final
        }
        finally
        {
            listener.Stop();
        }
    }
}
