using System;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Linq;

using Common;
using Common.Stateful;
using Communication.Server.HTTP.Data;

using DRATAVEL.Converters;
using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;

using DORLERIA.Security;
using DORLERIA.Security.Data;

using global::Security.Context;
using global::Security.Extensions;

namespace DRATAVEL.Security
{
    /// <summary>
    /// <see cref="IClientCertificateManager"/> service implementation. A client certificate manager
    /// maintains the association of session attributes to TLS client certificates appearing in client 
    /// TLS handshakes.
    /// 
    /// Client certificate management maintains the content-key to security context mapping, caches
    /// the chain certificates arriving with client certificates and registers client sessions
    /// from certificates.
    /// </summary>
    public class ClientCertificateManager : StatefulObject, 

        IClientCertificateManager, 
        IRepositoryCertificateCache
    {
        /// <summary>
        /// Keyed by byte array content through ByteArrayComparer; the default comparer would
        /// compare references, and every lookup would miss.
        /// </summary>
        private Dictionary<byte[], ISecurityContext> _certmap;

        /// <summary>
        /// The DORLERIA database services must be pre-defined in order to operate the client certificate
        /// manager. The <see cref="ValidateCertificate"/> method body uses this service to add session-keys to the
        /// database.
        /// </summary>
        public IDRATAVELDA Database { get; set; }

        /// <summary>
        /// The DORLERIA protection service must be pre-defined in order to operate the client certificate
        /// manager. The client certificate manager uses this service to open security contexts
        /// from client certificates.
        /// </summary>
        public PfxProtectionService Protection { get; set; }

        private PfxCertificateCache Cache { get; }

        public ClientCertificateManager()
        {
            _certmap = new Dictionary<byte[], ISecurityContext>(new ByteArrayComparer());
            // This cache takes chain certificates from TLS handshakes so that later chain building
            // can find them.
            Cache = new PfxCertificateCache(null);
        }
        
        /// <summary>
        /// Indicates if the "Verbose" flag is appled to the <see cref="ClientCertificateManager"/> class.
        /// </summary>
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(ClientCertificateManager));

        /// <summary>
        /// Register a cerificate with CUBE services environment; called with the client TLS certificate
        /// to be registered in the CUBE services.
        /// </summary>
        /// <param name="p">Certificate validation parameters.</param>
        /// <returns>Result of the certificate validation with a logical result and an optional
        /// exception.</returns>
        public CertificateValidationResult ValidateCertificate(CertificateValidationParameters p)
        {
            var result = new CertificateValidationResult();
            X509Certificate2[] cachedcerts = null;
            X509Certificate2Collection tobecached;
            X509Certificate2 host = null;

            tobecached = new X509Certificate2Collection();

            // A missing certificate throws instead of returning a rejected result, so callers get
            // an exception, not Accepted = false.
            if (p.Certificate == null)
            {
                throw new ArgumentException("E5141-14: certificate argument required.");
            }
            try
            {
                tobecached.Add(p.Certificate);

                // if a certificate chain arriving with a client TLS certificate,
                // add the chain certificates to the certificate cache
                if (p.Chain != null)
                {
                    // Only non-end-entity chain elements are kept, and they are cloned from raw
                    // data so the cache does not depend on the lifetime of the chain's own
                    // objects.
                    cachedcerts = p.Chain.ChainElements.
                        OfType<X509ChainElement>().
                        Select((e) => e.Certificate).
                        Where((c) => !c.IsEndEntity()).
                        Select((c) => CloneCertificate(c)).
                        ToArray();
                    
                    tobecached.AddRange(cachedcerts);

                    // then add each certificate separately to the cache; the odd structure is used
                    // in case there are input certificate problems it does not cause the registration
                    // to fail altogether. in this case if the certificate fails to load, the process
                    // ignores the certificate and writes the warning log.
                    foreach (var cert in tobecached)
                    {
                        // Each certificate is cached on its own, so one bad certificate logs a
                        // warning and the rest are still cached. The client certificate is only
                        // cached when a chain is present.
                        try
                        {
                            Cache.AddToCache(new[] { cert });
                        }
                        catch (Exception x)
                        {
                            Warning(true, "R5143-01: certificate " + cert.Subject.Quote() + " failed to cache, ignored:", x);
                        }
                    }
                }

                // The security context is opened from a fresh copy made from the raw certificate
                // bytes, not from the handshake object.
                host = new X509Certificate2(p.Certificate.GetRawCertData());
                var security = Protection.OpenCredential(host);

                result.SecurityContext = CreateAuthorizationTicket(security, p.ClientIP);

                Trace(Verbose, "M4687-04: CUBE client certificate " + security.UserName.Quote() + 
                    " accepted " + (security.IsTrustedName ? "trusted" : "anonymous") + "-name.");

                result.Accepted = true;
            }
            catch (Exception x)
            {
                // Any failure, including a database or ticket error, turns into Accepted = false
                // rather than an exception; host is null if the failure came before it was set.
                Warning(true, "W4687-10: CUBE client certificate " + host?.Subject?.Quote() + " validation failed:",
                    x, tobecached.ToDebugString());

                result.Accepted = false;
            }
            return result;
        }

        /// <summary>
        /// Returns the security context for a certificate that holds the given
        /// certificate content key argument.
        /// </summary>
        /// <param name="contentkey">Certificate content key.</param>
        /// <param name="certsource">X509 certificate lookup source.</param>
        /// <returns>DORLERIA security context.</returns>
        /// <exception cref="InvalidOperationException">Context registration error.</exception>
        public ISecurityContext LookupContext(byte[] contentkey, Func<X509Certificate2> certsource)
        {
            ISecurityContext security = null;
            
            // Runs at most two passes. The first pass may open and register a context. The second
            // pass reads the map again and throws if the entry is still missing.
            for (int k = 1; security == null && k <= 2; k++)
            {
                lock(_certmap)
                {
                    if (!_certmap.TryGetValue(contentkey, out security))
                    {
                        if(k != 1)
                        {
                            throw new InvalidOperationException("E4708-12: context registration error.");
                        }
                    }
                }

                // DORLERIA certificate validation of the client TLS certificate
                if (security == null)
                {
                    // The credential is opened outside the lock, so two threads may both open one;
                    // only the first one is added, and the other is thrown away.
                    var certificate = Protection.OpenCredential(certsource());
                    lock (_certmap)
                    {
                        // only one updates the mapping, but the second one will have to initialize
                        // its security resource anyway.

                        if (!_certmap.ContainsKey(contentkey))
                        {
                            _certmap.Add(contentkey, certificate);

                            Trace(true, "M4708-15: certificate " + certificate.UserName.Quote() + " registered.");
                        }
                    }
                }
            }
            // Whatever happens on the first pass, the returned context is always the one held in
            // the map.
            return security;
        }

        private IAuthorizationTicket CreateAuthorizationTicket(ISecurityContext security, string clientip)
        {
            var r = new AuthRequestParameters();

            CertificateConverter.PopulateCertificateParameters(security, r);
            r.ClientIP = clientip;
            r.IsTrustedName = security.IsTrustedName;

            // The session id is a deterministic hash of user name, key identifier and content key,
            // so the same certificate always produces the same session identifier.
            var sid = Common.ByteArrayExtensions.ToBase32(Common.StringExtensions.ToSHA256("CC-SID:" +
                security.UserName + ":" +
                security.KeyIdentifier + ":" +
                Common.ByteArrayExtensions.ToBase32(r.CertificateContentKey)));

            // The session is recorded in the database before the ticket is returned; if this
            // throws, validation fails.
            Database.AuthClientCertificate(sid, r);
            return new AuthorizationTicket
            {
                IsAuthenticated = true,

                UserName = security.UserName,
                SessionIdentifier = sid,
                KeyIdentifier = security.KeyIdentifier,
                AuthenticationMethod = "ClientCertificate",
                Origin = "CCM"
            };
        }
    
        private X509Certificate2 CloneCertificate(X509Certificate2 c)
            => new X509Certificate2(c.RawData);
    }
}
