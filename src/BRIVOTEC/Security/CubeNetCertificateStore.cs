/*
 * An in-memory store of network certificates, indexed by subject network name plus public-key
 * identifier, with a second index from key identifier to every subject entry using that key.
 * Registration first validates the certificate through the security provider, then merges it into
 * the subject's entry; only on acceptance does it update the modification time, the key index and
 * subscribers. Lookups combine an entry with one signer's entry to rebuild single-signature
 * certificates or to test trust between two subjects. Both dictionaries are guarded by locking on
 * _entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using Common;

using BRIVOTEC.Diagnostics;
using BRIVOTEC.Exceptions;
using BRIVOTEC.Network;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Store;

namespace BRIVOTEC.Security
{
    /// <summary>
    /// Represents a simple in-memory <see cref="ICertificateStore"/> implementation.
    /// </summary>
    public class CubeNetCertificateStore : ICertificateStore
    {
        public CubeNetCertificateStore(ISecurityProvider security)
        {
            // A null provider is rejected at construction, so validation during registration never
            // runs without one.
            NetworkSecurity = security ?? throw new ArgumentNullException();
            _entries = new Dictionary<string, SubjectEntry>();
            _keymap = new Dictionary<string, HashSet<SubjectEntry>>();
        }

        /// <summary>
        /// Gets a flag that indicates if verbose logging is enabled.
        /// </summary>
        private bool Verbose => ClassTrace.IsTraceEnabled(typeof(BRIVOTECCertificateStoreTraceFlag));

        #region Store APIs

        /// <inheritdoc />
        public override string ToString()
        {
            // Concatenating a null string adds nothing, so an untagged store prints "CCS" and a
            // store tagged "a" prints "CCS(a)".
            return "CCS" + ((Tag == null) ? null : ("(" + Tag + ")"));
        }

        /// <summary>
        /// Writes a trace event.
        /// </summary>
        /// <param name="condition">determines if the event is written or disposed</param>
        /// <param name="message">format string for the trace-message</param>
        /// <param name="data">data-elements which are added to the trace message and the attached trace-object's data-collection</param>
        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                // The header left-aligns this store's ToString text in a 30-character column
                // before the message.
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        /// <summary>
        /// Writes a trace event.
        /// </summary>
        /// <param name="condition">determines if the event is written or disposed</param>
        /// <param name="message">format string for the trace-message</param>
        /// <param name="data">data-elements which are added to the trace message and the attached trace-object's data-collection</param>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                // This overload logs at network severity whenever the condition holds.
                Trace(true, LogSeverity.network, message, data);
            }
        }

        #endregion
        #region <ICertificateStore> Members

        /// <inheritdoc />
        public string Tag;

        /// <inheritdoc />
        public event CertificateStoreEventHandler SubjectChanged;

        /// <inheritdoc />
        public virtual string ContingentName { get; }

        /// <inheritdoc />
        public bool Contains(NetworkAddress issuer, NetworkAddress subject)
        {
            bool result = false;

            // The lookup runs only if both addresses carry a subject; otherwise the result stays
            // false.
            if (issuer.HasSubject && subject.HasSubject)
            {
                CubeNetCertificate cert = LookupCertificate((Subject)subject, (Subject)issuer);
                if (cert != null)
                {
                    // A certificate that exists but is not Active still counts as not contained.
                    result = (cert.Disposition == CertificateDisposition.Active);
                }
            }

            Trace(Verbose,
                    result ? LogSeverity.debug : LogSeverity.warning,
                    "M5230-12: contains (" + subject.NetworkName + " ← " + issuer.NetworkName + ") => " + result);

            return result;
        }

        /// <inheritdoc />
        public IEnumerable<CubeNetCertificate> GetAllCertificates()
        {
            IEnumerable<CubeNetCertificate> result;

            lock (_entries)
            {
                // Select is deferred, so ToList must run inside the lock to take a snapshot the
                // caller can enumerate without holding it.
                result = _entries.Values.Select(s => s.Certificate).ToList();
            }

            return result;
        }

        /// <inheritdoc />
        public bool RegisterCertificate(CubeNetCertificate certificate)
        {
            Subject subject = certificate.Subject;

            // A failed validation throws before any entry is created or changed, and the
            // OnBeforeRegister hook only sees certificates that passed.
            EnsureSignaturesAreValid(certificate);
            OnBeforeRegister(certificate);

            CertificateSubjectStatus info;
            SubjectEntry entry = GetEntry(subject, true);
            // The subject entry decides acceptance; a false result leaves the modification time,
            // key index and subscribers untouched.
            bool accepted = entry.RegisterCertificate(certificate);

            if (accepted)
            {
                LastModified = UniqueTimeSource.GetUniqueTime();
                CUBESecurityMonitor.Report(SecurityEventCode.NodeContingentCertAccepted, certificate, this);

                info = entry.Status;
                // The key index is filled only after acceptance, so GetOtherNodeCert4765 never
                // finds keys from rejected certificates.
                RegisterCertificateKey(entry, certificate);
                // Subscribers get the entry status captured after the new certificate was merged.
                SubjectChanged?.Invoke(this, new CertificateStoreEventArgs(info));
            }

            return accepted;
        }

        private void RegisterCertificateKey(SubjectEntry entry, CubeNetCertificate certificate)
        {
            string keyid = certificate.Subject.PublicKey.KeyIdentifier;
            // The key index shares the _entries lock, so index lookups see both dictionaries
            // consistently.
            lock (_entries)
            {
                if (!_keymap.TryGetValue(keyid, out HashSet<SubjectEntry> set))
                {
                    set = new HashSet<SubjectEntry>();
                    _keymap.Add(keyid, set);
                }

                // Being a set, adding an entry already present leaves it unchanged when the same
                // subject registers again.
                set.Add(entry);
            }
        }

        /// <inheritdoc />
        public CertificateSubjectStatus LookupSubjectStatus(Subject subject)
        {
            CertificateSubjectStatus status = null;

            // Without a name and key no index key can be derived, so the lookup is skipped.
            if ((subject.NetworkName != null) && (subject.PublicKey != null))
            {
                status = GetEntry(subject, false)?.Status;
            }

            // Callers always receive a status object; an unknown subject yields a default one.
            status ??= new CertificateSubjectStatus();
            return status;
        }

        /// <inheritdoc />
        public CubeNetCertificate LookupSubjectCertificate(Subject subject)
        {
            CubeNetCertificate result = null;

            SubjectEntry entry = GetEntry(subject, false);
            if (entry != null)
            {
                result = entry.Certificate;
            }

            return result;
        }

        /// <inheritdoc />
        public CubeNetCertificate LookupCertificate(Subject subject, Subject signer)
        {
            CubeNetCertificate result = null;

            SubjectEntry entry = GetEntry(subject, false);
            if (entry != null)
            {
                SignerEntry sentry = entry.GetSignerEntry(signer);
                if (sentry != null)
                {
                    // The returned certificate is built from the entry using only the requested
                    // signer's signature.
                    result = entry.GetCertificate(new Signature[] { sentry.Signature });
                }
            }

            return result;
        }

        /// <inheritdoc />
        public CubeNetCertificate[] GetPeerCertificates(Subject signer)
        {
            List<CubeNetCertificate> result = new List<CubeNetCertificate>();

            lock (_entries)
            {
                foreach (var kv in _entries)
                {
                    SubjectEntry entry = kv.Value;
                    SignerEntry sigentry = entry.GetSignerEntry(signer);
                    if (sigentry != null)
                    {
                        // Each result is a new certificate marked Active that carries only this
                        // signer's signature, whatever the stored disposition.
                        CubeNetCertificate cert = new CubeNetCertificate
                        {
                            Disposition = CertificateDisposition.Active,
                            Subject = entry.Subject,
                            Signatures = new Signature[] { sigentry.Signature }
                        };

                        result.Add(cert);
                    }
                }
            }

            return result.ToArray();
        }

        /// <inheritdoc />
        public bool AreMutuallyTrusting(Subject left, Subject right)
        {
            // True only if each subject has an entry and each holds an active signer entry for the
            // other; if A signs B actively but B's signature by A is inactive, the result is
            // false.
            SubjectEntry le = GetEntry(left, false);
            if (le != null)
            {
                SubjectEntry re = GetEntry(right, false);
                if (re != null)
                {
                    SignerEntry lr = le.GetSignerEntry(right);
                    if (lr != null && lr.IsActive)
                    {
                        SignerEntry rr = re.GetSignerEntry(left);
                        if (rr != null)
                        {
                            return rr.IsActive;
                        }
                    }
                }
            }

            return false;
        }

        /// <inheritdoc />
        public Subject GetOtherNodeCert4765(string keyid, string name)
        {
            Subject result = null;

            lock (_entries)
            {
                // An unknown key identifier returns null.
                if (_keymap.TryGetValue(keyid, out HashSet<SubjectEntry> entries))
                {
                    if (name == null)
                    {
                        // Without a name the key must map to exactly one subject; two subjects
                        // sharing the key, such as "n1" and "n2", cause an exception.
                        if (1 < entries.Count)
                        {
                            throw new InvalidOperationException("E4765-03: multiple subject entries exist for given key-identifier.");
                        }

                        result = entries.First().Certificate.Subject;
                    }
                    else
                    {
                        // With a name, the first entry whose network name matches is chosen, or
                        // null if none does.
                        result = entries.Where(e => e.Subject.NetworkName == name)?.FirstOrDefault()?.Subject;
                    }
                }
            }

            return result;
        }

        #endregion

        /// <inheritdoc />
        public DateTime LastModified { get; private set; }


        /// <inheritdoc />
        public ISecurityProvider NetworkSecurity { get; }


        /// <summary>
        /// Subject entries keyed by the string from DeriveIndexKey.
        /// </summary>
        private readonly Dictionary<string, SubjectEntry> _entries;
        /// <summary>
        /// Maps a key identifier to each subject entry registered under that key.
        /// </summary>
        private readonly Dictionary<string, HashSet<SubjectEntry>> _keymap;

        #region Internal/Utility Helper Methods

        /// <summary>
        /// Runs before a validated certificate is registered.
        /// </summary>
        protected virtual void OnBeforeRegister(CubeNetCertificate certificate) { }

        private void EnsureSignaturesAreValid(CubeNetCertificate certificate)
        {
            // Any result other than Validated becomes an exception whose message includes the
            // result.
            CertificateValidationResult result = NetworkSecurity.ValidateCertificate(certificate);
            if (result != CertificateValidationResult.Validated)
            {
                throw new NetworkCertificateException("E5230-05: certificate validation failed (" + result + ").");
            }
        }

        /// <summary>
        /// Gets an existing or creates new <see cref="SubjectEntry"/> for the given <see cref="Subject"/>.
        /// </summary>
        /// <param name="subject">subject</param>
        /// <returns><see cref="SubjectEntry"/></returns>
        private SubjectEntry GetEntry(Subject subject, bool createif)
        {
            string indexkey = DeriveIndexKey(subject);
            SubjectEntry entry;

            lock (_entries)
            {
                // With createif false a missing subject returns null; with true a new entry is
                // added under the same lock, so concurrent callers cannot both add one.
                if (!(_entries.TryGetValue(indexkey, out entry)) && createif)
                {
                    entry = new SubjectEntry(this, subject);

                    _entries.Add(indexkey, entry);
                    Trace(Verbose, "M4068-04: subject [" + subject + "] entry created.");
                }
            }

            return entry;
        }

        private string DeriveIndexKey(Subject subject)
        {
            // A subject named "n1" whose key identifier is "AB" gets the index key "n1:AB"; a null
            // PublicKey throws here.
            return (subject.NetworkName + ":" + subject.PublicKey.KeyIdentifier);
        }

        private IEnumerable<CertificateSubjectStatus> GetCertificates()
        {
            lock (_entries)
            {
                // Statuses are read while holding the lock and returned as a list, so later
                // registrations do not alter it.
                return _entries.Values.ToList().Select(e => e.Status).ToList();
            }
        }

        /// <inheritdoc />
        public IEnumerable<CertificateSubjectStatus> Certificates =>
            GetCertificates();

        #endregion
    }
}
