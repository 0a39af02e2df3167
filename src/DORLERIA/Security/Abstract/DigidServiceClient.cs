using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

using Common;

namespace DORLERIA.Security.Abstract {
  /// <summary>
  /// Base of the clients of the certificate authority's web service: the service location, the
  /// access token sent as bearer token with each request, and the HTTP clients made for the
  /// requests, which are released with this object.
  /// </summary>
  public abstract class DigidServiceClient : IDisposable {

    private readonly List<HttpClient> _clients = new List<HttpClient>();

    /// <summary>
    /// The endpoint of the service; it must be set before any request.
    /// </summary>
    public Uri Location { get; set; }

    /// <summary>
    /// When set, every client made afterwards sends it as a bearer token.
    /// </summary>
    public string AccessToken { get; set; }

    public bool Verbose => ClassTrace.IsTraceEnabled(GetType());

    public override string ToString() {
      return GetType().Name;
    }

    protected void Trace(bool condition, string message, params object[] data) {
      if (condition) {
        Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
      }
    }

    protected HttpClient CreateHttpClient() {
      var client = new HttpClient();
      if (!string.IsNullOrEmpty(AccessToken)) {
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
      }
      lock (_clients) {
        _clients.Add(client);
      }
      return client;
    }

    /// <summary>
    /// A random value of the given number of bytes, in base32.
    /// </summary>
    protected string CreateNonce(int length) {
      return RandomNumberGenerator.GetBytes(length).ToBase32();
    }

    public void Dispose() {
      lock (_clients) {
        _clients.ForEach(c => c.Dispose());
        _clients.Clear();
      }
    }
  }
}
