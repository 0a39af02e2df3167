/*
 * Decides whether a certificate may be used for a given purpose, and keeps one CertificateEntry
 * per certificate hash. Callers hand in certificates through ShouldAccept, GetChain or
 * GetCertificateEntry, and GetEntry finds or creates the entry. The entry clones the certificates
 * and validates the chain lazily with PfxChainValidator the first time Chain is read. Validation
 * turns the end certificate's enhanced key usages into per-purpose assertions, merges them with
 * explicit ones from SetAccept, and registers the entry under its key identifier for
 * LookupKeyIdentifier. The dictionaries _certificates and _keymap are shared across threads, and
 * each is locked on itself.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Security.Context;
using DORLERIA.Exceptions;
using Common;
using System.Net.Security;
using System.Linq;
using System.Collections.Generic;
using DORLERIA.Security.Abstract;
using Common.Collections;
using Common.Statistics;


namespace DORLERIA.Security
{
    public class PfxCertificateValidator
    {
        /// <summary>
        /// Records whether an assertion came from the certificate's enhanced key usages or was set
        /// explicitly; UpdateUsage replaces only the first kind, so explicit decisions survive
        /// revalidation.
        /// </summary>
        protected enum AssertionOrigin
        {
            Certificate,
            Explicit
        }

        /// <summary>
        /// Immutable accept or reject decision for one usage; SetAccept replaces the whole object
        /// rather than changing it.
        /// </summary>
        protected class Assertion
        {
            public Assertion(bool accept, AssertionOrigin origin)
            {
                this.Origin = origin;
                this.IsAsserted = accept;
            }

            public bool IsAsserted
            {
                get;
            }

            public AssertionOrigin Origin
            {
                get;
            }
        }

        /// <summary>
        /// Holds the given certificates, the lazily validated chain and the per-usage assertions
        /// for one certificate hash. Assertions are read and written under a lock on _assertions.
        /// </summary>
        protected class CertificateEntry : ICertificateEntry
        {
            /// <summary>
            /// Maps each usage to its decision; ShouldAccept treats a usage with no key here as not
            /// accepted.
            /// </summary>
            private readonly Dictionary<DORLERIACertificateUsage, Assertion> _assertions;
            /// <summary>
            /// Guards replacement of _givencertlist and creation of the credential; it is a
            /// separate lock from the one on _assertions.
            /// </summary>
            private readonly object _syncroot = new object();
            /// <summary>
            /// Clones of the certificates passed to SetCertificate; null until then, which
            /// HasCertificate reports and ValidateChain rejects.
            /// </summary>
            private X509Certificate2[] _givencertlist;
            private ISecurityContext _credential;
            /// <summary>
            /// Recreated by Invalidate. A Lazy built from a factory is thread-safe by default, so
            /// the chain is built once per invalidation. A thrown exception is cached and rethrown
            /// on every later read until SetCertificate calls Invalidate again.
            /// </summary>
            private Lazy<X509Certificate2[]> _chain;

            public CertificateEntry(PfxCertificateValidator parent, byte[] certhash)
            {
                this.Parent = parent;

                _assertions = new Dictionary<DORLERIACertificateUsage, Assertion>();
                this.CertHash = certhash ?? throw new ArgumentNullException("certhash");

                // Installs the first lazy chain; nothing is validated until Chain is read, and
                // that read fails if SetCertificate has not run.
                this.Invalidate();
            }

            private void Invalidate()
            {
                _chain = new Lazy<X509Certificate2[]>(this.ValidateChain);
            }

            /// <summary>
            /// Lazy factory behind Chain: builds and checks the chain against Parent.Protection and
            /// throws CertificateRejectedException if Build fails. On success it refreshes the
            /// certificate-derived usages, logs the result and registers the entry by key
            /// identifier.
            /// </summary>
            private X509Certificate2[] ValidateChain()
            {
                if (_givencertlist == null)
                {
                    throw new InvalidOperationException("E5030-05: no certificate(s) available.");
                }

                using (var evt = new PerformanceEvent("Security.Certificate.ChainValidation"))
                {
                    var validator = new PfxChainValidator(Parent.Protection, _givencertlist);

                    if (!validator.Build())
                    {
                        evt.AddEventKey("Security.Certificate.Rejected");

                        throw new CertificateRejectedException($"E5072-14: certificate {CertHash.ToHex()} not accepted.", validator.Error);
                    }

                    // Usages come from the validated chain's end certificate, not from the
                    // certificates as they were given.
                    var assertions = this.Parent.ExtractAssertions(validator.CertificateChain);

                    // This runs inside the Lazy factory and not under _syncroot, so it shares the
                    // lock on _assertions with SetAccept on another thread.
                    var asserted = validator.CertificateChain;

                    lock (_assertions)
                    {
                        this.UpdateUsage(assertions);

                        this.Parent.Trace(
                            this.Parent.Verbose,
                            LogSeverity.success,
                            $"M5030-06: certificate {asserted[0].Subject.Quote()} ({CertHash.ToHex()}) accepted:",
                                asserted.ToDebugString(),
                                _assertions.Select(a => a.Key.ToString() + " (" + a.Value.Origin.ToString() + ")").ToSeparatorList());
                    }

                    // Runs outside the assertions lock; _keymap is guarded by its own lock inside
                    // RegisterEntryCertificate.
                    this.Parent.RegisterEntryCertificate(this, asserted);

                    return asserted;
                }
            }

            /// <summary>
            /// Reading Chain forces validation first, so a failing chain, or an entry with no
            /// certificates yet, yields false with a warning instead of an exception. Example:
            /// asking for ServerAuthentication when the end certificate lists only client
            /// authentication and SetAccept was never called finds no key, so the result is false.
            /// </summary>
            public bool ShouldAccept(DORLERIACertificateUsage purpose)
            {
                bool should = false;

                try
                {
                    _ = this.Chain;

                    lock (_assertions)
                    {
                        Assertion assertion;

                        if (_assertions.TryGetValue(purpose, out assertion))
                        {
                            should = assertion.IsAsserted;
                        }
                    }
                }
                catch (Exception e)
                {
                    Parent.Warning("W5105-15: PFX certificate validation error:", e, _givencertlist.ToDebugString());

                    should = false;
                }

                return should;
            }

            /// <summary>
            /// Throws just as Chain does when validation fails; index 0 is the end certificate of
            /// the built chain.
            /// </summary>
            public X509Certificate2 Certificate => Chain[0];

            public byte[] CertHash
            {
                get;
            }

            public X509Certificate2[] Chain => _chain.Value;

            public ISecurityContext Credential => _credential;

            public bool HasCertificate => _givencertlist != null;

            private PfxCertificateValidator Parent
            {
                get;
            }

            /// <summary>
            /// Holds the last value passed to Report; the outer ShouldAccept reads its own
            /// parameter directly rather than this property.
            /// </summary>
            public SslPolicyErrors PolicyErrors
            {
                get;
                private set;
            }

            /// <summary>
            /// Always returns true and does not trigger validation. The Explicit origin keeps this
            /// decision in place when revalidation later calls UpdateUsage.
            /// </summary>
            public bool SetAccept(DORLERIACertificateUsage purpose, bool accept = true)
            {
                lock (_assertions)
                {
                    _assertions[purpose] = new Assertion(accept, AssertionOrigin.Explicit);
                }

                return true;
            }

            public void Report(SslPolicyErrors sslPolicyErrors)
            {
                this.PolicyErrors = sslPolicyErrors;
            }

            /// <summary>
            /// Replaces the given certificates and discards any built chain, so the next Chain read
            /// revalidates. A null or empty list throws before anything changes. Explicit
            /// assertions and any stored credential are kept.
            /// </summary>
            public void SetCertificate(IEnumerable<X509Certificate2> certlist)
            {
                if (certlist == null || !certlist.Any())
                {
                    throw new ArgumentException("E5030-04: non-empty certificate list required.");
                }

                lock (_syncroot)
                {
                    // Stores new certificate objects built by CloneCertificate rather than the
                    // caller's instances.
                    _givencertlist = certlist.Select(CloneCertificate).ToArray();

                    Invalidate();
                }
            }

            /// <summary>
            /// Rebuilding from the encoded bytes drops the private key, so the key is reattached by
            /// trying RSA, then ECDSA, then DSA and stopping at the first one present.
            /// </summary>
            private X509Certificate2 CloneCertificate(X509Certificate2 certificate)
            {
                var copy = new X509Certificate2(certificate.RawData);

                if (certificate.HasPrivateKey)
                {
                    PrivateKeyManager.RegisterPrivateKey(certificate);

                    // RSA, ECDSA and DSA private keys are carried over; other key types are not.
                    var rsa = certificate.GetRSAPrivateKey();
                    var ecdsa = rsa == null ? certificate.GetECDsaPrivateKey() : null;
                    var dsa = rsa == null && ecdsa == null ? certificate.GetDSAPrivateKey() : null;

                    if (rsa != null)
                    {
                        copy = copy.CopyWithPrivateKey(rsa);
                    }
                    else if (ecdsa != null)
                    {
                        copy = copy.CopyWithPrivateKey(ecdsa);
                    }
                    else if (dsa != null)
                    {
                        copy = copy.CopyWithPrivateKey(dsa);
                    }
                }

                return copy;
            }

            /// <summary>
            /// Creates the credential at most once. The first call with a non-null factory passes
            /// it the validated chain, and later calls return the stored value and ignore their
            /// factory. With no stored credential and a null factory it returns null; a failing
            /// chain validation throws out of this method.
            /// </summary>
            public ISecurityContext AssociateCredential(Func<X509Certificate2[], ISecurityContext> factory)
            {
                ISecurityContext credential;

                lock (_syncroot)
                {
                    if (_credential == null && factory != null)
                    {
                        _credential = factory(Chain);
                    }

                    credential = _credential;
                }

                return credential;
            }

            /// <summary>
            /// Merges certificate-derived usages into _assertions while the caller holds its lock.
            /// Example: with ServerAuthentication as Explicit false, ClientAuthentication as
            /// Certificate true, and usages {ServerAuthentication}, ClientAuthentication is
            /// removed. ServerAuthentication stays Explicit false, because keys that already exist
            /// are never overwritten.
            /// </summary>
            private void UpdateUsage(HashSet<DORLERIACertificateUsage> usages)
            {
                // Starts as every derived usage and loses those already present, leaving only the
                // usages still to be added.
                var existingusages = new HashSet<DORLERIACertificateUsage>(usages);
                // Keys are collected first because removing from a Dictionary while enumerating it
                // throws.
                var removableusages = new HashSet<DORLERIACertificateUsage>();

                foreach (var usage in _assertions)
                {
                    if (usages.Contains(usage.Key))
                    {
                        existingusages.Remove(usage.Key);
                    }
                    else if (usage.Value.Origin == AssertionOrigin.Certificate)
                    {
                        removableusages.Add(usage.Key);
                    }
                }

                foreach (var removable in removableusages)
                {
                    _assertions.Remove(removable);
                }

                foreach (var usage in existingusages)
                {
                    // Add cannot hit a duplicate key, because every key already present was taken
                    // out of existingusages.
                    _assertions.Add(usage, new Assertion(true, AssertionOrigin.Certificate));
                }
            }
        }

        /// <summary>
        /// Reset by InvalidateTrustList; ShouldAccept reads it so that ValidateTrustList runs once
        /// per reset, before any certificate decision.
        /// </summary>
        private Lazy<bool> _trustlistloaded;
        /// <summary>
        /// Keyed by certificate hash; the constructor supplies ByteArrayComparer because the
        /// default comparer for byte[] compares references.
        /// </summary>
        private readonly Dictionary<byte[], CertificateEntry> _certificates;
        /// <summary>
        /// Maps the end certificate's key identifier, as Base32 text, to its entry; entries are
        /// added only after a successful chain validation.
        /// </summary>
        private readonly Dictionary<string, CertificateEntry> _keymap = new Dictionary<string, CertificateEntry>();

        internal PfxCertificateValidator(PfxProtectionService service)
        {
            this.ID = ObjectNumberFactory.GetNextID();
            _certificates = new Dictionary<byte[], CertificateEntry>(new ByteArrayComparer());

            // A null service is replaced by a new PfxProtectionService, so Protection is non-null
            // after construction.
            this.Protection = service ?? new PfxProtectionService();

            this.InvalidateTrustList();
        }

        /// <summary>
        /// When true, ShouldAccept returns true whatever the chain, usage or policy errors. The
        /// entry is still consulted first, so validation and its warnings still happen.
        /// </summary>
        public bool AcceptAll
        {
            get;
            set;
        }

        public IEnumerable<ICertificateEntry> AllEntries => this.GetAllEntries();

        /// <summary>
        /// Returns a snapshot array taken under the lock, so callers can enumerate it while entries
        /// are being added.
        /// </summary>
        private IEnumerable<ICertificateEntry> GetAllEntries()
        {
            lock (_certificates)
            {
                return _certificates.Values.ToArray();
            }
        }

        protected IReadOnlyDictionary<byte[], CertificateEntry> Certificates => _certificates;

        private int ID
        {
            get;
        }

        public PfxProtectionService Protection
        {
            get;
            set;
        }

        public bool Verbose => ClassTrace.IsTraceEnabled(typeof(PfxCertificateValidator));

        public override string ToString()
        {
            return $"{this.GetType().Name}({this.ID})";
        }

        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity)
                   .WithHeader("[{0,-30}] {1}", this, message)
                   .WithData(data)
                   .Submit();
            }
        }

        /// <summary>
        /// Debug-severity shorthand; the overload it calls checks the condition again.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                this.Trace(condition, LogSeverity.debug, message, data);
            }
        }

        /// <summary>
        /// Unlike Trace, the header is the message alone, without this validator's name and ID.
        /// </summary>
        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateWarning()
                   .WithHeader(message)
                   .WithData(data)
                   .Submit();
            }
        }

        protected void Warning(string message, params object[] data)
        {
            this.Warning(true, message, data);
        }

        protected void InvalidateTrustList()
        {
            _trustlistloaded = new Lazy<bool>(ValidateTrustList);
        }

        public bool WasTrustListLoaded => _trustlistloaded.Value;

        /// <summary>
        /// Hook for subclasses; the base version loads nothing and reports success.
        /// </summary>
        protected virtual bool ValidateTrustList()
        {
            return true;
        }

        /// <summary>
        /// Sets only the ServerAuthentication decision, creating an empty entry if the hash is
        /// unknown; no validation happens here.
        /// </summary>
        public void SetAccept(byte[] certhash, bool accept = true)
        {
            if (this.GetEntry(certhash).SetAccept(DORLERIACertificateUsage.ServerAuthentication, accept))
            {
                this.Trace(this.Verbose, LogSeverity.security, $"M5258-24: certificate {certhash.ToHex()} set accept.");
            }
        }

        /// <summary>
        /// Throws for Unspecified. Example: for an entry whose certificate asserts
        /// ServerAuthentication, RemoteCertificateNameMismatch gives false unless AcceptAll is set,
        /// while SslPolicyErrors.None gives true.
        /// </summary>
        public bool ShouldAccept(DORLERIACertificateUsage purpose, X509Certificate2 certificate, X509Chain chain = null, SslPolicyErrors sslPolicyErrors = SslPolicyErrors.None)
        {
            if (purpose == DORLERIACertificateUsage.Unspecified)
            {
                throw new ArgumentException("E5030-08: purpose specification required.");
            }

            // Forces the trust list to load before the first decision after each
            // InvalidateTrustList.
            _ = _trustlistloaded.Value;

            var certEntry = this.GetEntry(certificate.GetCertHash());

            // An existing entry keeps its earlier certificates; this certificate is stored only
            // for a hash that is new.
            if (!certEntry.HasCertificate)
            {
                certEntry.SetCertificate(new[] { certificate });
            }

            certEntry.Report(sslPolicyErrors);

            // An exception thrown inside the entry becomes a false result here rather than
            // propagating. A certificate issued for another host name is rejected whatever its
            // chain.
            var should = (certEntry.ShouldAccept(purpose) && (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0) || this.AcceptAll;

            // Logged when verbose and on every rejection, with a stack trace to locate the caller.
            this.Trace(
                this.Verbose || !should,
                should ? LogSeverity.success : LogSeverity.error,
                $"M4830-13: certificate {certificate.ToPrintableString()} usage {purpose.ToString().Quote()} {(should ? "accepted" : "rejected (" + sslPolicyErrors.ToString() + ")")}.",
                Log.GetStackTrace());

            return should;
        }

        /// <summary>
        /// The end certificate's hash picks the entry, and the given list only seeds an entry that
        /// has none. Reading Chain validates it and throws on rejection; LINQ ToArray returns a new
        /// array.
        /// </summary>
        public X509Certificate2[] GetChain(IEnumerable<X509Certificate2> argcerts)
        {
            var endcert = X509ChainValidator.SelectEndCertificate(argcerts);

            var entry = this.GetEntry(endcert.GetCertHash());

            if (!entry.HasCertificate)
            {
                entry.SetCertificate(argcerts);
            }

            return entry.Chain.ToArray();
        }

        /// <summary>
        /// Seeds the entry just as GetChain does but skips validation, so a bad chain surfaces only
        /// when the caller reads Chain or calls ShouldAccept.
        /// </summary>
        public ICertificateEntry GetCertificateEntry(IEnumerable<X509Certificate2> argcerts)
        {
            var endcert = X509ChainValidator.SelectEndCertificate(argcerts);
            var certhash = endcert.GetCertHash();

            var entry = this.GetEntry(certhash);

            if (!entry.HasCertificate)
            {
                entry.SetCertificate(argcerts);
            }

            return entry;
        }

        /// <summary>
        /// Returns null for an unknown identifier; entries appear here only after their chain has
        /// validated.
        /// </summary>
        public ICertificateEntry LookupKeyIdentifier(string keyid)
        {
            lock (_keymap)
            {
                if (_keymap.TryGetValue(keyid, out var result))
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads only the end certificate and recognises just the two usages in the switch. A
        /// certificate with no enhanced key usage extension yields an empty set, which leaves only
        /// explicit assertions standing.
        /// </summary>
        protected HashSet<DORLERIACertificateUsage> ExtractAssertions(X509Certificate2[] certlist)
        {
            var endcert = certlist[0];

            var assertions = new HashSet<DORLERIACertificateUsage>();

            foreach (var extension in endcert.Extensions)
            {
                if (extension is X509EnhancedKeyUsageExtension eku)
                {
                    var oids = eku.EnhancedKeyUsages;

                    #pragma warning disable CA1416

                    foreach (var oid in oids)
                    {
                        switch (oid.Value)
                        {
                            /* https://security.stackexchange.com/questions/215780/what-enhanced-key-usage-extension-is-applicable-for-ssl-server-certificate */
                            /* https://www.cryptosys.net/pki/manpki/pki_eku_listall.html */

                            case "1.3.6.1.5.5.7.3.1":

                                    assertions.Add(DORLERIACertificateUsage.ServerAuthentication);

                                break;

                            case "1.3.6.1.5.5.7.3.2":

                                    assertions.Add(DORLERIACertificateUsage.ClientAuthentication);

                                break;
                        }
                    }

                    #pragma warning restore CA1416
                }
            }

            return assertions;
        }

        /// <summary>
        /// Finds or creates the entry under the lock, so concurrent callers passing the same hash
        /// share one entry.
        /// </summary>
        protected CertificateEntry GetEntry(byte[] key)
        {
            CertificateEntry entry;

            lock (_certificates)
            {
                if (!_certificates.TryGetValue(key, out entry))
                {
                    entry = new CertificateEntry(this, key);

                    _certificates.Add(key, entry);
                    
                    this.Trace(this.Verbose, $"M5143-03: certificate {key.ToHex()} entry created.");
                }
            }

            return entry;
        }

        /// <summary>
        /// When two entries share a key identifier, the later registration replaces the earlier
        /// one.
        /// </summary>
        private void RegisterEntryCertificate(CertificateEntry entry, X509Certificate2[] result)
        {
            var keyid = result.First().GetDORLERIAKeyIdentifier().ToBase32();

            lock (_keymap)
            {
                _keymap[keyid] = entry;
            }
        }
    }
}
