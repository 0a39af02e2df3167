using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Common;

namespace DORLERIA.Security.Abstract
{
    /// <summary>
    /// Base of the clients of a DIGID service endpoint (certificate authority, host verification): the service
    /// location, the bearer access token that authorises the calls, and the HTTP client that carries it.
    /// </summary>
    public abstract class DigidServiceClient : IDisposable
    {
        private HttpClient _client;

        public Uri Location { get; set; }

        public string AccessToken { get; set; }

        public bool Verbose { get; set; }

        public override string ToString() => GetType().Name;

        /// <summary>An HTTP client that sends the access token (when there is one) as bearer authorization.</summary>
        protected HttpClient CreateHttpClient()
        {
            _client?.Dispose();
            _client = new HttpClient();
            if (AccessToken != null)
            {
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            }
            return _client;
        }

        /// <summary>A random nonce of the given number of bytes, hex encoded.</summary>
        protected string CreateNonce(int length)
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(length)).ToLowerInvariant();
        }

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(LogSeverity.debug).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        public void Dispose()
        {
            _client?.Dispose();
            _client = null;
        }
    }
}
