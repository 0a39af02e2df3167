/*
 * Obtains a certificate for this host from a remote certificate service after proving that the
 * host answers at its advertised address. RequestCertificate first starts host verification, whose
 * response names a verification file and code; it then registers this object as the root handler
 * of an embedded HTTP server, which serves that code, and asks the service to verify. With the
 * access token won this way it sends a certificate request carrying the private key. Server,
 * service URL and key are built lazily on first use, so the host properties must be set first, and
 * WithExistingCredential must come before the key is first read.
 */
using System;
using System.Linq;
using System.Web;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using Common;
using Security.P4989;
using Communication.Server.HTTP;

using DRATAVEL.Setup.Abstract;

using Communication.Interfaces;
using IHttpHandler = Communication.Interfaces.IHttpHandler;
using Communication.Server;
using DORLERIA.Security;
using Security.Context;

namespace DRATAVEL.Setup
{
   public sealed class CUBERepositoryCertReq : IHttpHandler, IDisposable
   {
      // ------------------------------------------------
      private readonly Lazy<HttpServer> _server;

      /// <summary>
      /// Set only by WithExistingCredential; when it stays null, a new RSA key pair is generated
      /// instead of loading one.
      /// </summary>
      private ISecurityContext _existingcredential;

      private readonly Lazy<string> _serviceurl;

      /// <summary>
      /// Built once on first read of PrivateKey; from then on WithExistingCredential refuses
      /// changes.
      /// </summary>
      private readonly Lazy<RSA> _privatekey;

      // ------------------------------------------------
      public Uri    CertificateServiceLocation { get; set; }

      public string HostName    { get; set; }

      public string HostIPAddress { get; set; }

      public int    HostPort    { get; set; }

      public int    NumberOfBits { get; set; }

      // ------------------------------------------------
      private HttpServer Server => _server.Value;

      private string ServiceURL => _serviceurl.Value;

      // ------------------------------------------------
      private HostVerificationResponse InitR { get; set; }

      public RSA PrivateKey => _privatekey.Value;

      // ------------------------------------------------
      public CUBERepositoryCertReq()
      {
         _server     = new Lazy<HttpServer>(ValidateServer);
         _serviceurl = new Lazy<string>(ValidateServiceURL);
         _privatekey = new Lazy<RSA>(ValidatePrivateKey);

         // Default service location; NumberOfBits matters only when a new key is generated.
         CertificateServiceLocation = new Uri("https://ca.example/ca4663/");

         NumberOfBits = 2048;
      }

      // -------------------------------------------------
      private bool ShowValidation => ClassTrace.IsTraceEnabled(typeof(CUBERepositoryCertReq));
      public override string ToString() => GetType().Name;

      // -------------------------------------------------
      private void Trace(bool condition, LogSeverity severity, string message, params Object[] data)
      {
         if (condition)
         {
            // The header pads the object's name (the class name, via ToString) to 30 characters so
            // messages align.
            Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
         }
      }

      // -------------------------------------------------
      private void Trace(bool condition, string message, params Object[] data)
      {
         if (condition)
         {
            // Conditional messages without a severity are logged at debug level.
            Trace(true, LogSeverity.debug, message, data);
         }
      }
      // ------------------------------------------------
      public void Dispose()
      {
         // Checking IsValueCreated avoids reading Value, which would create and start a server
         // only to dispose it.
         if (_server.IsValueCreated)
         {
            _server.Value.Dispose();
         }
      }

      // ------------------------------------------------
      public CUBERepositoryCertReq WithExistingCredential(ISecurityContext existing)
      {
         // Once the key is built, a later credential could no longer take effect, so the call
         // throws instead.
         if (_privatekey.IsValueCreated)
         {
            throw new InvalidOperationException("E5023-05: credential was already evaluated.");
         }
         _existingcredential = existing;
         return this;
      }

      // ------------------------------------------------
      private HttpServer ValidateServer()
      {
         var t = new HttpServer();
         t.Port = HostPort; 
         t.UseIP4EndPoint = true;
         // IPAddress.Parse throws on text that is not a valid address, so HostIPAddress must be
         // set before the server is first used.
         t.Address  = System.Net.IPAddress.Parse(HostIPAddress);
         t.HostName = HostName;
         Trace(true, $@"M4992-03: repository verification server listening on {t.Address}:{t.Port} ...");

         t.Start();

         return t;
      }

      private string ValidateServiceURL()
      {
         string u = $"https://{HostName}:{HostPort}/";
         Trace(ShowValidation, $"M4989-10: using service-url {u.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
         return u;
      }

      private RSA ValidatePrivateKey()
      {
         RSA rsa;
         bool created = false;
         
         var c = _existingcredential;
         if (null != c)
         {
            // Uses the key of the existing certificate; a null result means that certificate
            // carries no private key.
            rsa = c.GetX509Certificate2(false).GetRSAPrivateKey();
            if (null == rsa)
            {
               throw new InvalidOperationException("E5045-03: credential exists, private key unavailable.");
            }
         }
         else
         {
            Trace(true, LogSeverity.highlight, "M5013-17: RSA key-pair generating ...");
            rsa = RSA.Create(NumberOfBits);
            rsa.ExportParameters(true);
            created = true;
            Trace(true, LogSeverity.highlight, $"M5013-17: RSA key-pair created:", rsa.GetKeyInfo().ToDebugString());
         }
         Trace(true, LogSeverity.information, $"M5125-09: CUBE repository private-key {(created ? "created" : "loaded")}:", rsa.GetKeyInfo().ToDebugString());
         return rsa;
      }

      // ------------------------------------------------
      public async Task<X509Certificate2Collection> RequestCertificate()
      {
         #region  PREPARE VERIFICATION CLIENT
         var hv = new P4989HostVerificationClient();
         hv.Location   = CertificateServiceLocation;
         hv.ServiceURL = ServiceURL;
         
         // Initiate must finish before the handler is mapped, so that InitR already holds the file
         // name and code when the service's check arrives.
         await hv.Initiate();

         InitR = hv.Response;

         // First access to Server creates and starts the listener; mapping "/" sends every path to
         // ProcessRequest.
         Server.AddHandlerMapping("/", this);

         // The service checks the host while this call runs, so the server must already be
         // listening.
         await hv.Verify();
      #endregion

      #region PREPARE CERTIFICATE SERVICE CLIENT
         var reqPFX = new P4671CertificateRequest();
         reqPFX.UserName    = HostName;
         reqPFX.Location    = CertificateServiceLocation;
         reqPFX.AccessToken = hv.AccessToken;
         reqPFX.PrivateKey  = PrivateKey;
         reqPFX.WithRepository(ServiceURL);

         var reqcoll = await reqPFX.Execute();
         
         Trace(true, $"M4990-09: CUBE repository certificate acquired:\n{reqcoll.ToDebugString()}");
      #endregion

         return reqcoll;
      }

      void IHttpHandler.ProcessRequest(HttpContextBase context)
      {
         var rq = context.Request;
         var rp = context.Response;

         var pe = PathBuilder.Parse(rq.FilePath);
         
         Trace(true, $@"R4989-28: activation handler {pe.ToRootedPath()} ...");

         var _irq = InitR;

         // Answers only a single-element path equal to the verification file name: with name
         // "abc", "/abc" gets the code with 200 and "/x/abc" gets 404.
         if (null != _irq && (1 == pe.Count()) && (pe.First() == _irq.VerificationFileName))
         {
            rp.ContentType = "text/plain";
            rp.Write(_irq.VerificationCode);
            rp.StatusCode  = 200;
         }
         else
         {
            rp.StatusCode  = 404;
         }
      }
   } // class
} // ns
