using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;

using DORLERIA.Security.Abstract;
using Common;

using Serialization.BER;

namespace DORLERIA.Security {
  /*############################################################################################
   *                                     P4671AuthorityClient
   *##########################################################################################*/

  /// <summary>
  /// This implementation allows the client to acquire the authority certificate of the CA
  /// from the CUBE/DORLERIA service endpoint at the pre-configured location. This allows the driver to
  /// bootstrap operations and remove the manual step that otherwise would be needed in order to
  /// acquire the certificate through some other trusted channel.
  /// </summary>
  public class P4671AuthorityClient : DigidServiceClient {

    /// <summary>
    /// Gets or set the domain-name for the request to the Certificate Authority endpoint. The domain-name
    /// must be set prior to invoking the request to gets the <see cref="GetAuthorityCertificate" />
    /// method.
    /// </summary>
    /// <remarks>
    /// Version 0.1 of this interface does not allow the client to acquire certificate from serving
    /// multiple certificate domains, so we assume that the local domain only is used.
    /// </remarks>
    public string DomainName {
      get;
      set;
    }

    /// <summary>
    /// Obtains a new instance of the Authority Certificate client that uses the destination URI of
    /// the service, the destination URI must always be set prior to attempting any request to the
    /// service.
    /// </summary>
    public P4671AuthorityClient() {
    }


    /// <summary>
    /// Gets a certificate object that is constructed from the content that is returned from the DORLERIA
    /// Security Certificate Authority endpoint at the advertised location.
    /// </summary>
    /// <remarks>
    /// It is important to observe that the content that is returned does not contain any kind of
    /// PEM markup, that is the reason why this method expects a service result content type of
    /// "application/x-x509-ca-cert".
    /// </remarks>
    /// <returns>
    /// An instance of the X.509 certificate authority certificate that was reported and could be
    /// decoded by the conventional BCL mechanisms.
    /// </returns>
    public async Task<X509Certificate2> GetAuthorityCertificate() {
      var virpars = new NameValueCollection();
      // An empty DomainName is rejected the same way as null, before any request is sent.
      if (string.IsNullOrEmpty(this.DomainName)) {
        throw new ArgumentNullException(nameof(DomainName));
      }
      // note that unlike the branding, the "domain" is required, and since backward support is
      // no concern for this implementation, this is what is implemented and supported
      virpars["domain"] = this.DomainName;
      // A reference consisting only of "?query" keeps the path of Location and replaces its query.
      var url = new Uri(this.Location, "?" + virpars.EncodeQueryString());
      var httpc = this.CreateHttpClient();
      var hrep = await httpc.GetAsync(url);
      // Non-success statuses throw here, so an error body is never parsed as a certificate.
      hrep.EnsureSuccessStatusCode();

      // Now receive the content of the attachment in the reply - this is the X-509 Certificate
      var hcnt = await hrep.Content.ReadAsByteArrayAsync();
      // An empty body would otherwise reach the X509Certificate2 constructor. Content that is
      // present but not a certificate fails there instead.
      if (hcnt.Length == 0) {
        throw new FileNotFoundException("E4673-02: authority certificate not received.");
      }
      // Perform the actual parsing operation so that we don't have to do any more parsing on the
      // client side ...
      return new X509Certificate2(hcnt);
    }


    /// <summary>
    /// Gets the requested domain-manifest for a given client.
    /// </summary>
    /// <param name="kind">The kind of manifest (identified by extension) that the client wants to load.</param>
    /// <returns>The encoded manifest (domain.p7m, domain.p7r or domain.eua).</returns>
    public async Task<byte[]> GetDomainManifest(string kind) {

      var virpars = new NameValueCollection();
      if (string.IsNullOrEmpty(this.DomainName)) {
        throw new ArgumentNullException(nameof(DomainName));
      }

      virpars["domain"] = this.DomainName;
      // kind is passed through unchecked, and the service decides which manifest it maps to.
      virpars["kind"] = kind; // kind=p7m -> return the IA signed manifest

      var url = new Uri(this.Location, "?" + virpars.EncodeQueryString());
      var httpc = this.CreateHttpClient();
      var hrep = await httpc.GetAsync(url);
      // There is no empty-body check here, so an empty array can be returned to the caller.
      hrep.EnsureSuccessStatusCode();

      // Now receive the content of the attachment in the reply
      return await hrep.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// Issues a certificate request to the remote CAS, the certificate request must be a PKCS10 or
    /// CCRF V1 certificate request and carry SHA256 against the RSA digital signature. In the
    /// future it may be that this implementation may carry CMS signed authentication of the
    /// request originator, however, this is NOT yet supported at the time this API text was last
    /// edited.
    /// </summary>
    /// <param name="certreq">The certificate request to issue.</param>
    /// <returns>A collection of PKCS7 encoded certificates</returns>
    public async Task<X509Certificate2Collection> RequestCertificate(CertificateRequest certreq) {

      var httpc = CreateHttpClient();
      var endpoint = this.Location;

      // Verify that service is there and responding to the request - it ought to be "available"
      var httpr = await httpc.GetAsync(endpoint);
      // The endpoint must answer a GET before the request is posted. Its reply must parse as a
      // certificate, whose subject appears in the trace.
      httpr.EnsureSuccessStatusCode();

      // Receive the single most significant certificate - the "subject certificate" that allows to
      // perform the requests now ...
      var hcnt = await httpr.Content.ReadAsByteArrayAsync();
      var csvcp = new X509Certificate2(hcnt);

      // Encode the certificate request - a little confusing in this API; then post the content
      var csreq = certreq.CreateSigningRequest();
      this.Trace(this.Verbose, "M4681-06: certificate request at " + csvcp.Subject.Quote() +
        ":", (BERNode.Parse(csreq).ToPrettyString()));

      // Issue the certificate request - use unwrapped encoded PKCS-10 as response rather than
      // multipart/encrypted. This allows up to use the CPK for the sole purpose of protecting the
      // CreateKeyID requests (which are contained in the unsigned attributes of the certificate
      // request structure in the request).
      httpr = await httpc.PostAsync(endpoint, new ByteArrayContent(csreq));

      // This time, do not throw an exception by default, we'll want to examine the failed request
      // a little bit - may contain important information that the operator needs to resubmit the
      // request - that information happens to be in the "response" content ...
      if (!httpr.IsSuccessStatusCode) {

        // The failure body is kept because it may tell the operator what to change before
        // resubmitting.
        var xc = await httpr.Content.ReadAsStringAsync();

        // A blank body falls back to the status code, so the message is never empty.
        xc = string.IsNullOrWhiteSpace(xc) ?
          "E4988-11: client certificate request status " + httpr.StatusCode.ToString() + "." :
          "E4988-11: client certificate request failed:\n- " + xc;

        throw new DORLERIA.Exceptions.CertificateRequestException(xc);
      }

      // Receive the content of the reply - with the certificate collection content inside, decode
      // the PKCS#7 encoded contents.
      var hrep = await httpr.Content.ReadAsByteArrayAsync();
      var cc = new X509Certificate2Collection();
      // No password is given. The storage flags only matter for entries that carry a private key.
      cc.Import(hrep, null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
      return cc;
    }
  }
}
