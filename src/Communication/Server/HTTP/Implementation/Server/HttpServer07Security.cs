using System;
using System.Text;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using Communication.Server.HTTP.Abstract;
using Communication.Exceptions;
using Communication.Server.HTTP.Data;

namespace Communication.Server.HTTP.Implementation.Server {

    /// <summary>
    /// represents a server supporting SSL/TLS security
    /// </summary>
    public abstract class HttpServer07Security : HttpServer05Routing {

        /// <summary>
        /// service certificate (for https)
        /// </summary>
        private object _servercertificate;

        /// <summary>
        /// service certificate (for https)
        /// </summary>
        private Lazy<X509Certificate2> _certificate;

        /// <summary>
        /// service certificate (for https)
        /// </summary>
        public sealed override object ServerCertificate {
            get { return _servercertificate; }
            set { SetServerCertificate(value); }
        }

        /// <summary>
        /// create new instance
        /// </summary>
        public HttpServer07Security() {
            // The certificate is only resolved on first use, so a constructor-time invalidation
            // just installs the lazy holder and validates nothing yet.
            InvalidateCertificate();
        }

        /// <summary>
        /// invalidate lazy certificate context
        /// </summary>
        private void InvalidateCertificate() {
            // Each call replaces the holder, so a certificate set later is validated again on next
            // access instead of reusing a cached result.
            _certificate = new Lazy<X509Certificate2>(() => ValidateServerCertificate(_servercertificate));
        }

        /// <summary>
        /// evaluate and adopt argument for use as server certificate
        /// </summary>
        /// <param name="argument">argument supplied to evaluate</param>
        /// <returns>cert to use as server certificate</returns>
        protected virtual X509Certificate2 ValidateServerCertificate(object argument) {
            // Every failure, including the unsupported-type and missing-key cases, is rethrown
            // wrapped as a configuration exception.
            try {
                X509Certificate2 rc;
                {
                    // A null argument yields a null certificate without error, which leaves the
                    // server without a certificate.
                    if (argument == null) {
                        rc = null;
                    } else if (argument is X509Certificate2 argcert) {
                        rc = argcert;
                    } else {
                        var msg = "E4475-03: HTTP server [" + this + "] certificate argument [" + argument + "] was not supported.";
                        Common.Log.Create(Common.LogSeverity.error).WithHeader(msg).Submit();
                        throw new ArgumentException(msg);
                    }

                }
                if (rc != null) {
                    // A certificate without a private key cannot serve encrypted connections, so
                    // it is rejected here rather than failing during a handshake.
                    if (!rc.HasPrivateKey) {
                        throw new ArgumentException("E2283-53: HTTP server certificate private-key unavailable.");
                    } else if (UseCertificateReload && !rc.Subject.Equals(rc.Issuer)) {
                        try {
                            rc = ReloadViaPfxWithChain(rc);
                            Trace(Verbose, $"R4995-14: certificate {rc.Subject.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was reloaded.");
                        } catch (Exception e) {
                            // A failed reload keeps the original certificate, so reloading never
                            // stops the server from starting.
                            Warning(Verbose, "W4995-17: HTTP certificate reloading failed, ignored.", e);
                        }
                    }
                }
                return rc;
            } catch (Exception e) {
                throw new HttpServerConfigurationException("E4995-16: HTTP server certificate configuration error.", e);
            }
        }

        /// <summary>
        /// recreate cert with complete chain 
        /// </summary>
        /// <param name="credcert">cert with chain</param>
        /// <param name="exportable">exportable flag (default: false, certificate is not exportable)</param>
        /// <returns>reload cert</returns>
        /// <remarks>
        /// reason: https://www.google.com/search?q=%22no+credentials+are+available+in+the+security+package%22
        /// </remarks>
        private static X509Certificate2 ReloadViaPfxWithChain(X509Certificate2 credcert, bool exportable = false) {
            // Exporting to PFX only carries a usable key when the source certificate holds one.
            Check(credcert.HasPrivateKey, "E4992-11: private key required.");
            var chain = new X509Chain();
            chain.Build(credcert);
            // The collection holds the leaf and every chain element that was built, in chain
            // order.
            var certs = new X509Certificate2Collection(chain.ChainElements.Cast<X509ChainElement>().Select(e => e.Certificate).ToArray());
            // A chain of one element means no issuer was found, so the reload would add nothing.
            Check(1 < certs.Count, "E4992-12: server certificate chain unavailable.");
            // A random 32-byte value encoded as text protects the temporary PFX export and the
            // re-import that follows.
            var bytes = new byte[32];
            var random = RandomNumberGenerator.Create();
            random.GetBytes(bytes);
            var data = bytes.ToBase32();
            var cert = certs.Export(X509ContentType.Pfx, data);
            // The key set is persisted so the reloaded certificate still has a usable private key
            // after the import.
            var flags = X509KeyStorageFlags.PersistKeySet;
            flags |= exportable ? X509KeyStorageFlags.Exportable : 0;
            credcert = new X509Certificate2(cert, data, flags);
            return credcert;
        }

        /// <summary>
        /// get server certificate (client certificate too as default)
        /// </summary>
        /// <param name="context">context to evaluate</param>
        /// <returns>service certificate configured</returns>
        internal X509Certificate2 GetServerCertificate(HttpContextLocal context) {
            // The first access runs validation, and a validation failure surfaces here as a
            // configuration exception.
            return _certificate.Value;
        }

        /// <summary>
        /// validate client certificate
        /// </summary>
        /// <param name="p">parameter object</param>
        /// <returns>validation result</returns>
        internal CertificateValidationResult ValidateClientCertificate(CertificateValidationParameters p) {
            return OnValidateClientCertificate(p);
        }

        /// <summary>
        /// setter for server certificate
        /// </summary>
        /// <param name="value">new cert value</param>
        private void SetServerCertificate(object value) {
            _servercertificate = value;
            // Invalidating after the assignment makes the next lazy evaluation read the new value.
            InvalidateCertificate();
        }

        /// <summary>
        /// initialize on starting server
        /// </summary>
        protected override void OnBeforeStart() {
            // The value is forced before starting so configuration errors surface at startup
            // rather than on the first connection.
            _ = _certificate.Value;
            base.OnBeforeStart();
        }

    } // HttpServer

} // Communication.Server.HTTP.Implementation.Server
