using DORLERIA.Exceptions;
using DORLERIA.Security.Abstract;
using DORLERIA.Security.Chain;
using DORLERIA.Security.Trust;
using Common;
using Common.X509;
using Serialization.BER;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace DORLERIA.Security
{
    /// <summary>
    /// Implementation of chain validator with private key retrival enhanced by the original
    /// X509 chain validator.
    /// </summary>
    public class X509ChainValidator : ChainValidator, ICertificateStore
    {
        /// <summary>
        /// The chain is built once, on first access of CertificateChain or Error; a failure is kept
        /// by the Lazy and rethrown on every later access.
        /// </summary>
        private Lazy<X509Certificate2[]> _selectedchain;
        private readonly X509Certificate2[] _givencerts;
        /// <summary>
        /// Stays null when the end certificate is self-signed, because then no chain is built and
        /// no status is recorded.
        /// </summary>
        private X509ChainStatusFlags[] _beststatus;

        /// <summary>
        /// Retrieves the selected (valid) certificate chain, or nothing.
        /// </summary>
        public override X509Certificate2[] CertificateChain =>
                    _selectedchain.Value;

        /// <summary>
        /// Retrieves the status of the chain.
        /// </summary>
        public override IEnumerable<X509ChainStatusFlags> Status =>
                    _beststatus;

        /// <summary>
        /// Never throws: it forces the lazy chain build and returns the exception that build
        /// raised, or null on success.
        /// </summary>
        public Exception Error =>
                    GetError();

        /// <summary>
        /// Configure the certificate chain policy. If not set, a default policy is selected.
        /// </summary>
        public ChainPolicy Policy { get; set; }

        /// <summary>
        /// Enable/disable the retrieval of certificates using AIA. The default is enabled.
        /// </summary>
        public bool EnableAIARetrieval { get; set; } = true;

        public X509ChainValidator(IEnumerable<X509Certificate2> argcerts)
        {
            // Checked before the copy so a null argument fails here and not later inside the lazy
            // build.
            _ = argcerts ?? throw new ArgumentNullException(nameof(argcerts));

            // Copied once so later changes to the caller's sequence do not affect the issuer
            // lookup.
            _givencerts = argcerts.ToArray();

            _selectedchain = new Lazy<X509Certificate2[]>(ValidateChain);
        }

        /// <summary>
        /// Builds a certificate chain from the given set of certificates.
        /// </summary>
        private X509Certificate2[] ValidateChain()
        {
            ChainResult result;
            X509Certificate2 certificate = null;
            X509Certificate2[] chain = null;
            Exception exception = null;

            // A synchronization context means the caller may be on a UI or request thread while
            // the build can block on AIA downloads, so only a warning is logged.
            if (SynchronizationContext.Current != null)
            {
                Warning(true, "W5124-04: chain validation not in a waitable context.");
            }

            try
            {
                certificate = SelectEndCertificate(_givencerts);

                // A self-signed end certificate is accepted as a one-element chain without any
                // policy, signature or trust check.
                if (certificate.IsSelfSigned())
                {
                    chain = new[] { certificate };
                }
                else
                {
                    // select the policy to apply:
                    Policy = Policy ?? SelectPolicy();

                    ChainBuilder builder = new ChainBuilder(this);

                    // build all certificate chains:
                    result = builder.Build(certificate, Policy);

                    // trace the (all) chain(s) to the output log:
                    Trace(Verbose, $"M5072-10: found {result.Candidates.Count} chain(s):",
                                                result.Candidates.Select(
                                                                    c => c.Item2.ToSeparatorList() + "\n" + 
                                                                         c.Item1.ToDebugString()).ToArray());
                    // return partial chain status or at least one error status:
                    _beststatus = result.BestStatus?.ToArray() ?? 
                                    new[] { X509ChainStatusFlags.PartialChain };

                    if (!result.IsValid)
                    {
                        throw new CertificateRejectedException($"E5150-01: certificate {certificate.ToPrintableString()} chain validation failed ({_beststatus.ToSeparatorList()}).");
                    }

                    chain = result.BestChain.ToArray();
                }
            }
            catch (Exception x)
            {
                exception = x;

                // Rethrown after recording it so the finally block can log at error level; the
                // Lazy then caches the exception.
                throw;
            }
            finally
            {
                Trace(Verbose || ShowSummary,
                        exception != null ? LogSeverity.error :
                        chain == null     ? LogSeverity.warning : LogSeverity.debug,
                        $"M5072-10: certificate {(certificate != null ? certificate.ToPrintableString() : null)} chain building {(chain != null ? "successful" : "failed")}:",
                        new object[] { _givencerts.ToDebugString(), chain?.ToDebugString(), Log.GetStackTrace() });
            }

            return chain;
        }

        /// <summary>
        /// This method is called to find issuer(s) for the given certificate.
        /// </summary>
        IEnumerable<X509Certificate2> ICertificateStore.FindIssuers(X509Certificate2 cert)
        {
            var certs = TryGetIssuerCertificates(cert);
            var keyid = GetAuthorityKeyIdentifier(cert);

            // if an issuer has been found, check against an optional aki: if this fails, no issuer has been found:
            if (keyid != null)
            {
                // With an AKI, only candidates whose SKI equals it stay; a name match with another
                // key is dropped.
                certs = certs.Where(c => MatchSubjectKeyIdentifier(c, keyid));
            }
            else
            {
                Warning($"W5072-05: certificate {cert.Subject.Quote()} has no AKI.");
            }
            // if no cert was found, try AIA retrieval:
            if (!certs.Any() && EnableAIARetrieval)
            {
                // Each Any and Count call below enumerates the sequence again, so a lazy AIA
                // result may be evaluated more than once.
                certs = new AiaFetcher().FetchIssuers(cert, Policy);

                OnAiaCertificates(certs);   // call for certificate caching (if implemented)
            }
            if (!certs.Any())
            {
                Trace(true, LogSeverity.warning,
                                "M5072-06: issuer " + TruncateNameForTrace(cert.Issuer).Quote() + " was NOT found in store.");
            }
            else
            {
                Trace(Verbose, LogSeverity.debug,
                                "M5072-09: issuer " + TruncateNameForTrace(cert.Issuer).Quote() + " found " + certs.Count() + " candidate(s):",
                                certs.ToDebugString());
            }

            return certs;
        }

        /// <summary>
        /// Check if the given certificate has been found in the trusted root store.
        /// </summary>
        bool ICertificateStore.IsTrustedRoot(X509Certificate2 cert) =>
                    OnIsTrustedRoot(cert);

        /// <summary>
        /// Try get the issuer of the given certificate from the given certificates. A join by name is used.
        /// </summary>
        protected virtual IEnumerable<X509Certificate2> TryGetIssuerCertificates(X509Certificate2 cert) =>
                    _givencerts.Where(c => AreNamesEqual(c.SubjectName, cert.IssuerName));

        /// <summary>
        /// Receive additional certificates that are retrieved over the AIA pointer while building the chain.
        /// </summary>
        protected virtual void OnAiaCertificates(IEnumerable<X509Certificate2> certs)
        {

        }

        protected virtual bool OnIsTrustedRoot(X509Certificate2 cert)
        {
            Warning($"M5072-17: root certificate {cert.GetCertHashString()} is NOT trusted.");

            // By default no root is trusted; subclasses must override this for any chain to end in
            // a trusted root.
            return false;
        }

        private ChainPolicy SelectPolicy() =>
                    new ChainPolicy();

        /// <summary>
        /// The platform chain policy of a validator; the chain builder here applies Policy, and
        /// trust in a root comes from OnIsTrustedRoot.
        /// </summary>
        protected virtual X509ChainPolicy GetChainPolicy() =>
                    new X509ChainPolicy();

        /// <summary>
        /// Select the end certificate: an end-entity certificate, otherwise a self-signed certificate,
        /// otherwise the first of the given certificates.
        /// </summary>
        public static X509Certificate2 SelectEndCertificate(IEnumerable<X509Certificate2> certs)
        {
            // Precedence: one end-entity certificate, else one self-signed certificate, else the
            // first given one. Two or more at the chosen level throw.
            var candidates = certs.Where(c => c.IsEndEntity()).ToList();
            int count = candidates.Count;

            if (count == 0)
            {
                candidates = certs.Where(c => c.IsSelfSigned()).ToList();
                count = candidates.Count;
            }
            switch (count)
            {
            case 0:
                // An empty input throws here.
                return certs.FirstOrDefault() ?? 
                        throw new ApplicationException("E5072-03: end-certificate not found.");
            case 1:
                return candidates.First();

            default:
                throw new ApplicationException("E5072-04: multiple end-certificates.");
            }
        }

        private byte[] GetAuthorityKeyIdentifier(X509Certificate2 cert)
        {
            byte[] id = null;

            if (cert.Extensions["2.5.29.35"] is X509Extension ext)
            {
                /*
                    AKI OID 2.5.29.35 ::= SEQUENCE {
                        [0] keyIdentifier             [0] IMPLICIT OCTET STRING OPTIONAL,
                        [1] authorityCertIssuer       [1] IMPLICIT GeneralNames OPTIONAL,
                        [2] authorityCertSerialNumber [2] IMPLICIT INTEGER OPTIONAL
                    }
                */
                foreach (var node in BERNode.Parse(ext.RawData).Nodes)
                {
                    // Only the keyIdentifier field is read; a certificate whose AKI has just
                    // issuer and serial returns null and is treated as having no AKI.
                    if (node.Tag == UniversalTags.CS0P)
                    {
                        id = node.Value;
                        break;
                    }
                }
            }
            return id;
        }

        private bool MatchSubjectKeyIdentifier(X509Certificate2 issuercert, byte[] keyid) =>
                    /*
                        SKI OID 2.5.29.14 ::= OCTET STRING
                    */
                    issuercert.GetSKI()?.SequenceEqual(keyid) ?? false;

        protected bool AreNamesEqual(X500DistinguishedName left, X500DistinguishedName right) =>
                    DistinguishedNameComparer.AreEqual(left, right);

        private Exception GetError()
        {
            Exception exception = null;

            try
            {
                _ = CertificateChain;
            }
            catch (Exception x)
            {
                exception = x;
            }

            return exception;
        }

        protected IEnumerable<X509Certificate2> CheckIssuerCertificates(X509Certificate2 cert, IEnumerable<X509Certificate2> issuers)
        {
            var keyid = GetAuthorityKeyIdentifier(cert);

            // if an issuer has been found, check against an optional aki: if this fails, no issuer has been found:
            if (keyid != null)
            {
                issuers = issuers.Where(c => MatchSubjectKeyIdentifier(c, keyid));
            }
            else
            {
                Warning($"W5072-05: certificate {cert.Subject.Quote()} has no AKI.");
            }
            // Issuers are first narrowed by key id and then kept only if they verify the signature
            // of cert.
            return issuers.Where(i => X509SignatureValidator.CheckSignature(cert, i));
        }
    }
}
