// Stand-in for the certificate authority and its host verification service that the repository
// setup asks for a trusted repository certificate (CUBERepositoryCertReq, P4989HostVerificationClient,
// P4671AuthorityClient). It is its own test authority: it makes a root certificate when it starts,
// and answers at one location (an HTTP prefix on this machine):
//   GET                                the root certificate (DER);
//   POST of a host verification request (JSON, application/vnd.altatro.hvp):
//     "verify-initiate"                an access token, a verification file name and code;
//     "verify-promote"                 fetches the file over HTTP at the requester's service URL and, when it
//                                      holds the code, binds the token to the service's host name;
//   POST of a PKCS#10 request           with "Authorization: Bearer <token>" of a verified host whose
//                                      name is the request's common name: the issued certificate and
//                                      the root, PKCS#7 encoded.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Security.P4989;

namespace Stubs.Authority
{
    public sealed class StandInCertificateAuthority : IDisposable
    {
        private class Verification
        {
            public string ServiceURL;
            public string HostName;
            public string Code;
            public string FileName;
            public bool Verified;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, Verification> _tokens = new ConcurrentDictionary<string, Verification>();
        private readonly HttpClient _fetcher = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>The root certificate (public part) of this authority.</summary>
        public X509Certificate2 RootCertificate { get; }

        private X509Certificate2 Root { get; }

        public Uri Location { get; }

        /// <param name="prefix">The location to serve, e.g. "http://127.0.0.1:4663/ca4663/".</param>
        public StandInCertificateAuthority(string prefix)
        {
            Location = new Uri(prefix);
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=Stand-in Certificate Authority", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                Root = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            }
            RootCertificate = X509CertificateLoader.LoadCertificate(Root.RawData);

            _listener.Prefixes.Add(prefix);
            _listener.Start();
            _ = Serve();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Answer(context);
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            var rq = context.Request;
            var rp = context.Response;
            try
            {
                byte[] body;
                string type;
                if (rq.HttpMethod == "GET")
                {
                    (body, type) = (Root.RawData, "application/x-x509-ca-cert");
                }
                else if (rq.HttpMethod == "POST" && (rq.ContentType ?? "").StartsWith(P4989HostVerificationSettings.ApplicationContentType))
                {
                    var json = await new System.IO.StreamReader(rq.InputStream, Encoding.UTF8).ReadToEndAsync();
                    var response = await VerifyHost(JsonConvert.DeserializeObject<HostVerificationRequest>(json), rq.Headers["Authorization"]);
                    (body, type) = (Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response)), P4989HostVerificationSettings.ApplicationContentType);
                }
                else if (rq.HttpMethod == "POST")
                {
                    var csr = new System.IO.MemoryStream();
                    await rq.InputStream.CopyToAsync(csr);
                    (body, type) = (Issue(csr.ToArray(), rq.Headers["Authorization"]), "application/pkcs7-mime");
                }
                else
                {
                    throw new InvalidOperationException("method " + rq.HttpMethod + " not supported.");
                }
                rp.StatusCode = 200;
                rp.ContentType = type;
                await rp.OutputStream.WriteAsync(body);
            }
            catch (Exception x)
            {
                rp.StatusCode = 400;
                await rp.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(x.Message));
            }
            finally
            {
                rp.Close();
            }
        }

        private async Task<HostVerificationResponse> VerifyHost(HostVerificationRequest request, string authorization)
        {
            var response = new HostVerificationResponse { ClientNonce = request.ClientNonce };
            switch (request.Action)
            {
                case "verify-initiate":
                    var v = new Verification
                    {
                        ServiceURL = request.ServiceURL,
                        HostName = new Uri(request.ServiceURL).Host,
                        Code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                        FileName = "hostverification-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant() + ".txt",
                    };
                    var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
                    _tokens[token] = v;
                    (response.AccessToken, response.NameRequested, response.VerificationCode, response.VerificationFileName) = (token, v.HostName, v.Code, v.FileName);
                    break;
                case "verify-promote":
                    if (!TryGetVerification(authorization, out var pending) || pending.ServiceURL != request.ServiceURL)
                    {
                        response.ErrorMessage = "no verification was initiated for this token and service.";
                        break;
                    }
                    string served;
                    try
                    {
                        // the file is fetched over plain HTTP at the service's host and port (the host has no trusted certificate yet)
                        var file = new UriBuilder(new Uri(new Uri(pending.ServiceURL), pending.FileName)) { Scheme = "http" };
                        served = (await _fetcher.GetStringAsync(file.Uri)).Trim();
                    }
                    catch (Exception x)
                    {
                        response.ErrorMessage = "verification file not fetched: " + x.Message;
                        break;
                    }
                    pending.Verified = served == pending.Code;
                    response.Disposition = pending.Verified ? 1 : 0;
                    response.NameRequested = pending.HostName;
                    response.ErrorMessage = pending.Verified ? null : "verification code mismatch.";
                    break;
                default:
                    response.ErrorMessage = "action " + request.Action + " not supported.";
                    break;
            }
            return response;
        }

        private bool TryGetVerification(string authorization, out Verification verification)
        {
            verification = null;
            return authorization != null && authorization.StartsWith("Bearer ")
                   && _tokens.TryGetValue(authorization.Substring("Bearer ".Length), out verification);
        }

        private byte[] Issue(byte[] csr, string authorization)
        {
            if (!TryGetVerification(authorization, out var verification) || !verification.Verified)
            {
                throw new UnauthorizedAccessException("access token of a verified host required.");
            }
            var request = CertificateRequest.LoadSigningRequest(csr, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
            var name = request.SubjectName.GetSimpleName();
            if (!string.Equals(name, verification.HostName, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("common name " + name + " was not verified.");
            }

            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2") }, false));
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName(verification.HostName);
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Root, true, false));

            using var issued = request.Create(Root, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(16));
            return new X509Certificate2Collection { issued, RootCertificate }.Export(X509ContentType.Pkcs7);
        }

        public void Dispose()
        {
            _listener.Close();
            _fetcher.Dispose();
            Root.Dispose();
        }
    }

    internal static class X500Extensions
    {
        public static string GetSimpleName(this X500DistinguishedName name)
        {
            return name.EnumerateRelativeDistinguishedNames().FirstOrDefault(r => r.GetSingleElementType().Value == "2.5.4.3")?.GetSingleElementValue();
        }
    }
}
