/*
 * Extends X509ChainValidator with its own search for issuer certificates and its own trust
 * decision. For each certificate that needs an issuer, it tries in order the base lookup, the
 * trust manager's cache, the system certificate stores and the trust manager's roots, and stops at
 * the first source that yields checked issuers. The platform chain policy is relaxed to allow
 * unknown authorities, and PostValidateChain instead requires the chain's last certificate to be a
 * root known to Trust. Certificates fetched through authority information access are added to the
 * trust manager's cache for later lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using DORLERIA.Exceptions;
using DORLERIA.Security.Abstract;
using Common;
using Common.Collections;

namespace DORLERIA.Security
{
    public class PfxChainValidator : X509ChainValidator
    {
        /// <summary>
        /// Together with StoreNames this gives six stores for LookupKeyStore to search, or five on
        /// Unix, where LocalMachine My is skipped.
        /// </summary>
        public static readonly StoreLocation[] StoreLocations = new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine };
        public static readonly StoreName[] StoreNames = new[] { StoreName.My, StoreName.Root, StoreName.CertificateAuthority };

        public PfxChainValidator(ICertificateTrustManager trustmanager, X509Certificate2Collection certcol) : base(certcol.Cast<X509Certificate2>().ToArray())
        {
            this.Trust = trustmanager;
            this.Cache = this.Trust?.Cache;

            this.EnableCache = true;
        }

        /// <summary>
        /// Array form used by the entry validation in PfxCertificateValidator; cache lookups start
        /// out enabled.
        /// </summary>
        public PfxChainValidator(ICertificateTrustManager trustmanager, X509Certificate2[] certcol) : base(certcol)
        {
            this.Trust = trustmanager;
            this.Cache = this.Trust?.Cache;

            this.EnableCache = true;
        }

        public PfxChainValidator(X509Certificate2Collection certcol) : base(certcol.Cast<X509Certificate2>().ToArray())
        {
            this.Trust = PfxRootCertificates.Instance;
        }

        /// <summary>
        /// Uses the shared root set; EnableCache stays false, so step 2 of the issuer lookup runs
        /// only if it is set later.
        /// </summary>
        public PfxChainValidator(params X509Certificate2[] argcerts) : base(argcerts)
        {
            this.Trust = PfxRootCertificates.Instance;
            this.Cache = this.Trust?.Cache;
        }

        public ICertificateTrustManager Trust
        {
            get;
        }

        public ICertificateCache Cache
        {
            get;
            set;
        }

        public bool EnableCache
        {
            get;
            set;
        }

        /// <summary>
        /// Each step's candidates pass through CheckIssuerCertificates before they are kept, and
        /// the loop stops once any survive. Example: if step 1 finds nothing and the cache finds
        /// one match in step 2, the stores and roots are never searched. An exception in a step is
        /// logged and the next step is tried; an empty result is returned after a warning.
        /// </summary>
        protected override IEnumerable<X509Certificate2> TryGetIssuerCertificates(X509Certificate2 cert)
        {
            var subject = cert.IssuerName;
            // CertificateComparer keeps the same certificate from being added twice.
            var result = new OrderedSet<X509Certificate2>(new CertificateComparer());

            foreach (var step in Enumerable.Range(1, 4))
            {
                try
                {
                    IEnumerable<X509Certificate2> certs = Enumerable.Empty<X509Certificate2>();

                    switch (step)
                    {
                        case 1:

                            certs = base.TryGetIssuerCertificates(cert);

                            break;

                        case 2:

                            // Skipped when caching is off on this instance, when there is no
                            // cache, or when the options ask for no cache.
                            if (this.EnableCache && this.Cache != null && !this.Options.NoCache)
                            {
                                certs = this.LookupCache(subject);
                            }

                            break;

                        case 3:

                            // Either the options or the base class can turn off the store search.
                            if (!this.Options.IgnoreCertStore && !base.IgnoreCertStore)
                            {
                                certs = this.LookupKeyStore(subject);
                            }

                            break;

                        case 4:

                            certs = this.Trust?.TryGetRootCertificate(subject);

                            break;
                    }

                    certs = this.CheckIssuerCertificates(cert, certs);

                    result.AddRange(certs);

                    if (result.Any())
                    {
                        this.Trace(this.Verbose, LogSeverity.debug, $"M4993-04: issuer {TruncateNameForTrace(subject.Name).Quote()} found {result.Count()} certificate(s) in step {step}.",
                            new X509Certificate2Collection(result.ToArray()).ToDebugString());

                        break;
                    }
                }
                catch (Exception e)
                {
                    this.Warning(this.Verbose, $"W5003-08: certificate issuer lookup failed in step {step}:", e);
                }
            }

            if (!result.Any())
            {
                this.Warning(this.Verbose, $"W5003-09: issuer certificate {TruncateNameForTrace(subject.Name).Quote()} not found.");
            }

            return result;
        }

        /// <summary>
        /// AllowUnknownCertificateAuthority lets the platform build accept a root the operating
        /// system does not trust; trust is decided instead by PostValidateChain against Trust. The
        /// assignment replaces any flags the base policy had set.
        /// </summary>
        protected override X509ChainPolicy GetChainPolicy()
        {
            var policy = base.GetChainPolicy();

            policy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;

            return policy;
        }

        protected override void PostValidateChain(X509Certificate2[] list, X509Chain chain)
        {
            base.PostValidateChain(list, chain);

            // The last element is taken as the chain's root.
            var root = list.Last();

            if (!this.Trust.IsRootCertificate(root))
            {
                throw new CertificateTrustException($"E5050-06: certificate {root.Subject.Quote()} is not a trusted root.");
            }
        }

        /// <summary>
        /// Certificates fetched through authority information access are cached before the base
        /// handles them, so step 2 can find them in later lookups.
        /// </summary>
        protected override void OnAiaCertificates(IEnumerable<X509Certificate2> certs)
        {
            this.Trust?.Cache?.AddToCache(certs);

            base.OnAiaCertificates(certs);
        }

        protected override bool OnIsTrustedRoot(X509Certificate2 cert)
        {
            return this.Trust.IsRootCertificate(cert);
        }

        private IEnumerable<X509Certificate2> LookupCache(X500DistinguishedName issuername)
        {
            return this.Cache.LookupBySubjectName(issuername);
        }

        private IEnumerable<X509Certificate2> LookupKeyStore(X500DistinguishedName issuername)
        {
            var result = new OrderedSet<X509Certificate2>(new CertificateComparer());

            foreach (var storeLocation in StoreLocations)
            {
                foreach (var storeName in StoreNames)
                {
                    // LocalMachine My is not searched on Unix.
                    if (storeName == StoreName.My && storeLocation == StoreLocation.LocalMachine && OperatingSystemDetector.IsUnix)
                    {
                        continue;
                    }

                    IEnumerable<X509Certificate2> certs;

                    // Opened read-only; only certificates whose subject name matches the issuer
                    // name are kept.
                    using (var store = new X509Store(storeName, storeLocation))
                    {
                        store.Open(OpenFlags.ReadOnly);

                        certs = store.Certificates.Cast<X509Certificate2>().Where(c => AreNamesEqual(c.SubjectName, issuername));                        
                    }

                    if (certs.Any())
                    {
                        this.Trace(this.Verbose, LogSeverity.debug, $"M4993-03: issuer {TruncateNameForTrace(issuername.Name).Quote()} found {certs.Count()} certificate(s) in key-store ({storeName}, {storeLocation}):",
                            certs.ToDebugString());

                        result.AddRange(certs);
                    }
                    else
                    {
                        this.Trace(false, LogSeverity.network, $"W5003-11: issuer {TruncateNameForTrace(issuername.Name).Quote()} not found in key-store ({storeName}, {storeLocation}).");
                    }
                }
            }

            return result;
        }
    }
}
