/*
 * Keeps, per certificate subject, the newest signature from each signer and derives a cached
 * certificate and a vote tally from them. RegisterCertificate merges incoming signatures keyed by
 * signer key identifier. When anything changes it calls Invalidate, which drops the cached
 * certificate and installs a fresh lazy status, so Certificate and Status rebuild from the current
 * signers on their next read. Every access to the signer dictionary is serialized on that
 * dictionary's own lock. CertificateStoreEventArgs passes a computed status to event subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Security.Store
{
    /// <summary>
    /// Holds one signer's signature for a subject, together with the disposition of the certificate
    /// it arrived in.
    /// </summary>
    class SignerEntry
    {
        public Signature Signature { get; }
        public CertificateDisposition Disposition { get; }

        public bool IsActive => Disposition==CertificateDisposition.Active;
        
        public bool IsSelfSigned { get; }
     
        public bool IsTrustedSigner { get; }

        protected SubjectEntry Parent { get; }

        public SignerEntry(SubjectEntry parent, Signature signature, CertificateDisposition disposition)
        {
            this.Parent = parent;
            this.Disposition = disposition;
            // A missing signer key marks a self-signature. The copy below then puts in the
            // subject's own public key, so each stored signature names a key.
            this.IsSelfSigned = signature.PublicKey == null;
            this.Signature = new Signature()
            {
                PublicKey = signature.PublicKey ?? this.Parent.Subject.PublicKey,
                TimeCreated = signature.TimeCreated,
                Verifier = signature.Verifier
            };
            this.Signature.Status = CertificateValidationResult.Validated; // not used.....
        }
    }
    class SubjectEntry 
    {
        public CubeNetCertificate Certificate => ValidateCertificate();

        public string KeyIdentifier => Subject.PublicKey.KeyIdentifier;

        public string NetworkName => Subject.NetworkName;

        public Subject Subject { get; }

        public CertificateSubjectStatus Status => _status.Value;

        public CubeNetCertificateStore Store { get; }

        public SubjectEntry(CubeNetCertificateStore store, Subject subject)
        {
            this._id = Common.ObjectNumberFactory.GetNextID();
            this.Store = store ?? throw new ArgumentNullException();
            this.Subject = subject ?? throw new ArgumentNullException(nameof(subject));
            // Keyed by signer key identifier, compared case-insensitively, so each signer
            // contributes at most one signature.
            this._signers = new Dictionary<string, SignerEntry>(StringComparer.InvariantCultureIgnoreCase);
            this.Invalidate();
        }

        protected bool Verbose => Common.ClassTrace.IsTraceEnabled(typeof(BRIVOTECCertificateStoreTraceFlag));
        public override string ToString()
        {
            return this.GetType().Name + "(" + this.Store.Tag + "," + this.Subject.NetworkName + "," + _id.ToString() + ")";
        }

        public void Trace(bool condition, Common.LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Common.Log
                    .Create(severity)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        /// <summary>
        /// Must run after every change to the signer set. It clears the cached certificate and
        /// replaces the lazy status, so both are recomputed on their next read.
        /// </summary>
        private void Invalidate()
        {
            lock (this._signers)
            {
                this._certificate = null;
                this._status = new Lazy<CertificateSubjectStatus>(this.ComputeStatus);
            }
        }

        /// <summary>
        /// Builds a new, uncached certificate for this subject from the given signatures and tags
        /// it with the store's contingent name.
        /// </summary>
        internal CubeNetCertificate GetCertificate(IEnumerable<Signature> signatures) // intentionally not ValidateCertificate -- could be something else..
        {
            CubeNetCertificate ret = new CubeNetCertificate()
            {
                ContingentRestriction = Store.ContingentName,
                Signatures = signatures.ToArray(),
                Subject = Subject                
            };
            return ret;
        }

        private CubeNetCertificate ValidateCertificate()
        {
            lock (this._signers)
            {
                // Reuses the certificate built since the last Invalidate; otherwise it rebuilds
                // from the current signatures in dictionary order.
                if (this._certificate == null)
                {
                    var signatures = _signers.Values.Select(s=>s.Signature).ToArray();
                    this._certificate = GetCertificate(signatures); 
                }
                return this._certificate;
            }
        }

        public bool RegisterCertificate(CubeNetCertificate certificate)
        {
            string keyid;
            SignerEntry series;
            var signatures = certificate.Signatures ?? Enumerable.Empty<Signature>();
            bool didchange = false;
            lock (this._signers)
            {
                foreach (var item in signatures)
                {
                    // Self-signatures carry no signer key, so they are filed under the subject's
                    // key identifier.
                    keyid = (item.PublicKey ?? certificate.Subject.PublicKey).KeyIdentifier;
                    bool update, exists;
                    if (_signers.TryGetValue(keyid, out series))
                    {
                        // Only a strictly newer signature replaces the stored one: if the stored
                        // TimeCreated is 10, an incoming 10 is ignored and an incoming 11 replaces
                        // it.
                        update = series.Signature.TimeCreated < item.TimeCreated;
                        exists = true;
                    }
                    else
                    {
                        update = true;
                        exists = false;
                    }
                    if (update)
                    {
                        // Every signature from this certificate takes the certificate's
                        // disposition, which later decides whether it counts as an accept or a
                        // reject vote.
                        series = new SignerEntry(this, item, certificate.Disposition);
                        this._signers[keyid] = series;
                        Trace(Verbose, exists ? Common.LogSeverity.information : Common.LogSeverity.debug, 
                            "R5217-01: signer " + keyid.To7String() + " " + (exists ? "updated" : "added"  ) + " (" + _signers.Count.ToString() + ").");
                        didchange = true;
                    }
                }
                if (didchange)
                {
                    // Monitor locks are reentrant, so Invalidate can take the same lock again
                    // here.
                    Invalidate();
                }
            }
            return didchange;
        }

        public SignerEntry GetSignerEntry(Subject signer)
        {
            // Looks up by the signer's public key identifier and returns null when that signer has
            // not signed this subject.
            var pubkeyid = signer.PublicKey.KeyIdentifier;
            SignerEntry se;
            lock (this._signers)
            {
                _signers.TryGetValue(pubkeyid, out se);
            }
            return se;
        }

        private CertificateSubjectStatus ComputeStatus() // currently we ignore the overall integrity of the certificate: it does nothing for us
        {
            List<SignerEntry> ses;
            CertificateSubjectStatus ret = new CertificateSubjectStatus();
            ret.Subject = Subject;
            lock (this._signers) // Note: we do not want to query the resolver while nonreentrant lock is held...
            {
                ses = _signers.Values.ToList(); // ... so we copy the entries to a temporary list...
            }
            // Active signers count as accept votes and set LastTimeSigned to their newest
            // signature; all others count as reject votes. For example, three active signers and
            // one inactive signer give 3 accept and 1 reject. With no active signer,
            // LastTimeSigned keeps its default.
            foreach (var item in ses.GroupBy(x => x.IsActive))
            {
                if (item.Key == true) // active
                {
                    ret.LastTimeSigned = item.Max(x => x.Signature.TimeCreated);
                    ret.NumberOfAcceptVoters = item.Select(x => x.Signature).Count();
                }
                else
                {
                    ret.NumberOfRejectVoters = item.Select(x => x.Signature).Count();
                }
            }
            // Lists the key of every signer, active or not, including the subject's own key for a
            // self-signature.
            ret.Signers = ses.Select(s => s.Signature.PublicKey).ToArray();
            return ret;
        }

        private readonly Dictionary<string, SignerEntry> _signers;
        private Lazy<CertificateSubjectStatus> _status;
        private CubeNetCertificate _certificate;
        private int _id;
    }

    /// <summary>
    /// Event data for cube.net certificate store.
    /// </summary>
    public class CertificateStoreEventArgs : EventArgs
    {
        public CertificateSubjectStatus Status { get; }

        public Subject Subject => Status.Subject;

        /// <summary>
        /// A status is required because Subject is read through it.
        /// </summary>
        internal CertificateStoreEventArgs(CertificateSubjectStatus status)
        {
            this.Status = status ?? throw new ArgumentNullException(nameof(status));
        }
    }
}
