/*
 * Runs host verification and a certificate request against an authority on a local port. The
 * verification client initiates and receives an access token. Then, while a listener on the host's
 * port serves the verification file named in the client's response, Verify is called. The token
 * then authorizes a certificate request. The issued leaf must name the authority's root as issuer
 * and carry the key made here.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DORLERIA.Security;
using DRATAVEL.Setup;
using Stubs.Authority;
using Xunit;

namespace core.tests.DRATAVEL;

public class TrustedCertificateRequestTests
{
    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port; the probe is stopped at once so the caller can bind
        // that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The host's side of the verification: serves one file on its port.</summary>
    private static HttpListener ServeFile(int port, Func<string> name, Func<string> content)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        // Fire-and-forget loop answering one request at a time until the listener stops.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Name and content are read through the delegates for each request, so they
                // reflect the client's state when the request arrives. Only an exact path match
                // gets 200 with the UTF-8 content; anything else gets 404.
                var found = context.Request.Url.AbsolutePath == "/" + name();
                context.Response.StatusCode = found ? 200 : 404;
                if (found) await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(content()));
                context.Response.Close();
            }
        });
        return listener;
    }

    [Fact]
    public async Task VerifiedHostGetsItsCertificateSigned()
    {
        using var authority = new StandInCertificateAuthority($"http://127.0.0.1:{FreePort()}/ca4663/");
        var port = FreePort();

        var hv = new P4989HostVerificationClient { Location = authority.Location, ServiceURL = $"http://localhost:{port}/" };
        await hv.Initiate();
        Assert.NotNull(hv.AccessToken);

        // The delegates read hv.Response lazily, after Initiate has filled it in.
        using var host = ServeFile(port, () => hv.Response.VerificationFileName, () => hv.Response.VerificationCode);
        await hv.Verify();

        using var key = RSA.Create(2048);
        var client = new P4671AuthorityClient { Location = authority.Location, AccessToken = hv.AccessToken };
        var issued = await client.RequestCertificate(new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // The result can hold more than one certificate; only the one with subject CN=localhost is
        // the leaf checked.
        var leaf = issued.Cast<X509Certificate2>().Single(c => c.Subject == "CN=localhost");
        Assert.Equal(authority.RootCertificate.Subject, leaf.Issuer);
        // Equal SubjectPublicKeyInfo bytes show that the leaf was issued for the key generated
        // here.
        Assert.Equal(key.ExportSubjectPublicKeyInfo(), leaf.PublicKey.ExportSubjectPublicKeyInfo());
    }
}
