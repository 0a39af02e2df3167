/*
 * Checks that a refused recipient does not spoil the connection for the next message. A
 * one-connection fake server on a loopback port answers each command. It leaves a transaction open
 * from MAIL until RSET or the end of DATA, and answers a second MAIL with 503 while one is open.
 * So the second Submit gets through only if the client reset the transaction that the 550 left
 * open.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Communication.Client.SMTP;
using Serialization.MIME;
using Xunit;

namespace core.tests.Communication;

public class SmtpClientTests
{
    /// <summary>
    /// A plain-text SMTP server on 127.0.0.1 for one connection: it refuses the recipient
    /// nobody@repo.test and, as servers do, a second MAIL FROM while a transaction is open.
    /// </summary>
    private static Task Serve(TcpListener listener) => Task.Run(() =>
    {
        using var tcp = listener.AcceptTcpClient();
        using var reader = new StreamReader(tcp.GetStream());
        // CRLF line ends as SMTP requires, and each reply is flushed at once so the client is not
        // left waiting on a buffered response.
        using var writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
        // Set by MAIL and cleared by RSET or a finished DATA; this flag is what makes a missing
        // reset show up as a 503.
        var open = false;
        writer.WriteLine("220 test");
        // Loops until QUIT or until the client closes the stream; commands it does not recognize
        // get no reply.
        for (string line; (line = reader.ReadLine()) != null;)
        {
            // Commands are matched by prefix, so MAIL FROM:<...> and RCPT TO:<...> need no
            // parsing; the DATA body is skipped up to the lone dot line.
            if (line.StartsWith("EHLO")) writer.WriteLine("250 test");
            else if (line.StartsWith("MAIL")) { writer.WriteLine(open ? "503 nested MAIL command" : "250 ok"); open = true; }
            else if (line.StartsWith("RCPT")) writer.WriteLine(line.Contains("nobody@") ? "550 no such user" : "250 ok");
            else if (line == "RSET") { open = false; writer.WriteLine("250 ok"); }
            else if (line == "DATA") { writer.WriteLine("354 go ahead"); while (reader.ReadLine() != ".") { } open = false; writer.WriteLine("250 queued"); }
            else if (line == "QUIT") { writer.WriteLine("221 bye"); break; }
        }
    });

    private static void Submit(SmtpClient client, string recipient) =>
        client.Submit(new MemoryStream(Encoding.ASCII.GetBytes("Subject: test\r\n\r\nbody\r\n")),
            new SmtpMessageParameters { Sender = new MimeMailAddress { Address = "sender@repo.test" }, Recipients = new[] { new MimeMailAddress { Address = recipient } } });

    [Fact]
    public void MessageAfterARejectedRecipientIsAcceptedOnTheSameConnection()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint when the
        // client is built.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // AcceptTcpClient blocks inside the task until the client connects.
        var server = Serve(listener);

        using (var client = new SmtpClient { HostName = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, AllowUnsecure = true })
        {
            client.Connect();
            // The server's 550 reply reaches the test as the exception's Status.
            Assert.Equal(550, Assert.ThrowsAny<SmtpClientServerStatusException>(() => Submit(client, "nobody@repo.test")).Status);

            // This submission fails with 503 if the refused transaction is still open on the
            // server.
            Submit(client, "user@repo.test");
        }
        // Returns once the server loop has read QUIT or the end of the stream.
        server.Wait();
        listener.Stop();
    }
}
