using Common;
using Common.Stateful;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Security.OAuth
{
    /// <summary>
    /// Supports OAuth2 authentication of a web application client to a server.
    /// </summary>
    public class WebAuthenticationClient
        : StatefulObject
    {
        // PROPERTIES

        /// <summary>
        /// Specify the service location URI.
        /// </summary>
        public String Location { get; }

        /// <summary>
        /// Specify the HTTP Authentication Scheme Identification Tag.
        /// </summary>
        public String Scheme { get { return "A4282-01"; } }

        // CONSTRUCTORS

        /// <summary>
        /// Create a new OAuth2 web application authentication client.
        /// </summary>
        /// <param name="location">location URI.</param>
        public WebAuthenticationClient(String location)
        {
            // Base URI; every request goes to Location combined with "AUTH".
            Location = location;
        }

        // OVERRIDES

        /// <summary>
        /// Emit verbose tracing messages for debugging.
        /// </summary>
        protected virtual Boolean ShowVerbose
        {
            get { return ClassTrace.IsTraceEnabled(typeof(WebAuthenticationClient)); }
        }

        /// <summary>
        /// Emit IO tracing messages for debugging.
        /// </summary>
        protected virtual Boolean ShowIO
        {
            get { return ShowVerbose; }
        }

        // METHODS

        /// <summary>
        /// Check and throw exception for unexpected HTTP response code.
        /// </summary>
        /// <param name="response">received WebResponse from service.</param>
        /// <param name="expected">expected WebResponse enumeration value.</param>
        /// <exception cref="ApplicationException">Unexpected response received.</exception>
        private void CheckStatus(HttpWebResponse response, HttpStatusCode expected)
        {
            CheckStatus(response.StatusCode, expected);
        }

        /// <summary>
        /// Check and throw exception for unexpected HTTP response code.
        /// </summary>
        /// <param name="received">received WebResponse from service.</param>
        /// <param name="expected">expected WebResponse enumeration value.</param>
        /// <exception cref="ApplicationException">Unexpected response received.</exception>
        private void CheckStatus(HttpStatusCode received, HttpStatusCode expected)
        {
            if (expected != received)
            {
                // A 401 at an unexpected step is reported as a failed login rather than as a
                // generic status mismatch.
                if (HttpStatusCode.Unauthorized == received) throw new ApplicationException("E4282-11: authentication unsuccessful.");
                throw new ApplicationException("E4282-13: authentication received unexpected HTTP status " + ((Int32)received).ToString() + ", expected " + expected.ToString() + ".");
            }
        }

        /// <summary>
        /// Check and throw exception for assertion failure.
        /// </summary>
        /// <param name="condition">assertion condition.</param>
        /// <param name="message">validation failure message.</param>
        private void CheckCondition(Boolean condition, String message)
        {
            if (!condition) throw new ApplicationException(message);
        }
        
        /// <summary>
        /// Conduct an OAuth2 authentication exchange.
        /// </summary>
        /// <returns>access-token upon success.</returns>
        public async Task<AccessToken?> Authenticate(Object credential)
        {
            AccessToken? accesstoken = null;
            // Throws NotSupportedException for anything that is not a certificate or a certificate
            // collection.
            X509Certificate2Collection certificateset = ExtractCertificate(credential);
            AuthenticationContext context = new(this, certificateset);
            X509Certificate2 certificate = context.Certificate;

            // INITIALIZE

            String location = Common.UriConverter.Combine(Location, "AUTH");
            // the process-wide server certificate check (which HttpClient no longer consults by itself)
            using (HttpClient client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => ServicePointManager.ServerCertificateValidationCallback?.Invoke(m, c, ch, e) ?? e == System.Net.Security.SslPolicyErrors.None }))
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            {
                // A three-step handshake. Each step relies on state from the step before: step 2
                // needs the challenge from step 1, and step 3 needs the Verifier from step 2.
                for (Int32 step = 1; step <= 3; step++)
                {
                    Trace(ShowVerbose, "M4639-01: authenticate "+certificate.Subject.Quote()+" at "+location.Quote()+" step " + step.ToString()+" ...");

                    // PERFORM HANDSHAKE I/O

                    HttpRequestMessage request;
                    if (1 == step)
                    {
                        request = new HttpRequestMessage(HttpMethod.Get, location);
                    }
                    else if (2 == step)
                    {
                        // The whole certificate set is sent as PKCS#7, not only the authenticating
                        // certificate.
                        byte[] packet = context.CertificateSet.Export(X509ContentType.Pkcs7);
                        MediaTypeHeaderValue mediatype = new MediaTypeHeaderValue("application/pkcs7-mime");
                        // Header form is "<Scheme> <R1 in base32>". R1 is 16 random bytes made
                        // once per context.
                        String header = Scheme + " " + context.Nonce_R1.ToBase32();
                        request = new HttpRequestMessage(HttpMethod.Post, location);
                        request.Headers.Add("Authorization", header);
                        request.Content = new ByteArrayContent(packet);
                        request.Content.Headers.ContentType = mediatype; 
                    }
                    else if (3 == step)
                    {
                        // Verifier is set only by step 2's response, so step 3 cannot run on its
                        // own.
                        String header = Scheme + " " + context.Verifier!.ToBase32();
                        request = new HttpRequestMessage(HttpMethod.Get, location);
                        request.Headers.Add("Authorization", header);
                    }
                    else break;
                    // CancelAfter on a source that is not yet cancelled restarts the timer, so
                    // each step gets its own 5-second window. Once it fires, the source stays
                    // cancelled.
                    cancel.CancelAfter(TimeSpan.FromSeconds(5));

                    // TRANSACT REST I/O

                    CancellationToken token = cancel.Token;
                    token.ThrowIfCancellationRequested();

                    HttpResponseMessage response = await client.SendAsync(request, token);
                    Trace(ShowVerbose, "M4639-01: authenticate response " + response.StatusCode.ToString() + ":", response.Headers.Select((e) => e.Key + ": " + e.Value.ToSeparatorList<String>()).ToSeparatorList<String>("\n"));

                    // ADVANCE PROTOCOL STATE

                    if (1 == step)
                    {
                        // Step 1 must be answered with a 401 challenge; any other status,
                        // including 200, aborts the handshake.
                        CheckStatus(response.StatusCode, HttpStatusCode.Unauthorized);
                    }
                    else if (2 == step)
                    {
                        // The server must answer 202; its body is encrypted to the authenticating
                        // certificate's public key.
                        CheckStatus(response.StatusCode, HttpStatusCode.Accepted);
                        byte[] packet = await response.Content.ReadAsByteArrayAsync();
                        
                        // The first certificate must carry an RSA private key.
                        using (RSA rsa = context.Certificate.GetRSAPrivateKey()!)
                        {
                            byte[] data = rsa.Decrypt(packet, RSAEncryptionPadding.Pkcs1);
                            // What is proved in step 3 is the SHA-256 of the decrypted server
                            // bytes, not the bytes themselves.
                            context.Verifier = data.ToSHA256();
                        }
                    }
                    else if (3 == step)
                    {
                        // Any 2xx status is accepted; for any other status CheckStatus always
                        // throws.
                        if (!response.IsSuccessStatusCode) CheckStatus(response.StatusCode, HttpStatusCode.OK);
                        using (Stream istream = await response.Content.ReadAsStreamAsync())
                        {
                            WebAuthenticationSerializer serializer = new WebAuthenticationSerializer();
                            accesstoken = serializer.DeserializeToken(istream);
                        }
                    }
                }
            }
            // Every path either reaches the token deserialized in step 3 or throws.
            return accesstoken;
        }

        /// <summary>
        /// Read the entire web server response stream.
        /// </summary>
        /// <param name="response">received web server response.</param>
        /// <returns>response buffer.</returns>
        private Byte[] ReadResponseBuffer(HttpWebResponse response)
        {
            using (Stream stream = response.GetResponseStream()!)
            using (MemoryStream mstream = new MemoryStream())
            {
                stream.CopyTo(mstream);
                return mstream.ToArray();
            }
        }

        /// <summary>
        /// Transact to the OAuth server.
        /// </summary>
        /// <param name="request">HTTP request for request to server.</param>
        private async Task<HttpWebResponse> Transact(HttpWebRequest request)
        {
            try
            {
                Trace(ShowIO, "M4282-12: OAWAC <---- " + request.Method + (request.Method =="POST" ? " " + request.ContentType : ""), request.Headers.ToDebugString());
                // HttpWebRequest reports non-success statuses as WebException.
                HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync();
                Trace(ShowIO, "M4282-12: OAWAC ----> " + response.StatusCode.ToString(), response.Headers.ToDebugString());
                return response;
            }
            catch (WebException e)
            {
                // An error response is returned like a normal one, so callers can check its status
                // with CheckStatus. Only failures with no HTTP response are rethrown.
                if (e.Response is HttpWebResponse response)
                {
                    return response;
                }
                else
                {
                    throw e.PreserveStackTrace();
                }
            }
        }
        /// <summary>
        /// Extract X.509 certificate from credential argument.
        /// </summary>
        /// <param name="acredential">credential argument.</param>
        /// <returns>digital certificate from credential.</returns>
        /// <exception cref="NotSupportedException">The certificate is not supported.</exception>
        private X509Certificate2Collection ExtractCertificate(Object? acredential)
        {
            if (acredential is X509Certificate2 certificate)
            {
                // A single certificate is wrapped so that both credential forms reach
                // AuthenticationContext as a collection.
                return new X509Certificate2Collection(certificate);
            }
            else if (acredential is X509Certificate2Collection certificates)
            {
                // The caller's collection is used as is; its first element is the one that
                // authenticates.
                return certificates;
            }
            throw new NotSupportedException("E4287-04: OAWAC certificate argument ["+acredential+"] was not supported.");
        }

        /// <summary>
        /// Create a HTTP request for a web services session.
        /// </summary>
        /// <param name="method">HTTP request method.</param>
        private HttpWebRequest CreateRequest(String method)
        {
            HttpWebRequest request = HttpWebRequest.CreateHttp(Common.UriConverter.Combine(Location, "AUTH"));
            request.KeepAlive = true;
            request.Method = method;
            // Timeouts are in milliseconds: 5 seconds to get the response and 5 seconds for each
            // stream read or write.
            request.Timeout = 5000;
            request.ReadWriteTimeout = 5000;
            return request;
        }

        // CLASSES

        /// <summary>
        /// CHAP web client authentication sequence.
        /// </summary>
        private class AuthenticationContext
        {
            // FIELDS

            private readonly Lazy<Byte[]> _nonce;

            /// <summary>
            /// Certificate used to authenticate with the OAuth server.
            /// </summary>
            public X509Certificate2 Certificate { get; }

            /// <summary>
            /// Chain of certificates in authentication certificate chain.
            /// </summary>
            public X509Certificate2Collection CertificateSet { get; }

            /// <summary>
            /// HTTP end client random nonce R1.
            /// </summary>
            public Byte[] Nonce_R1 { get { return _nonce.Value; } }

            /// <summary>
            /// Verifier for server random nonce R2.
            /// </summary>
            public Byte[]? Verifier { get; set; }

            public Boolean IsComplete { get; }
           
            public WebAuthenticationClient Parent { get; }

            // CONSTRUCTORS

            public AuthenticationContext(WebAuthenticationClient parent, X509Certificate2Collection certcol)
            {
                Parent = parent;
                CertificateSet = certcol;
                // The first certificate is the one that authenticates. An empty collection throws
                // here.
                Certificate = certcol[0];
                _nonce = new(ValidateNonce);
            }

            private byte[] ValidateNonce()
            {
                // 16 bytes, that is 128 bits of client nonce.
                byte[] nonce = new byte[16];
                RandomNumberGenerator.Create().GetBytes(nonce);
                Parent.Trace(Parent.ShowVerbose, "M4286-04: OAWAC using R1 " + nonce.ToHex() + ".");
                return nonce;
            }
        }
    }
}
