/*
 * Indexes registered certificates by subject and answers trust queries between subjects. Each
 * subject gets one SubjectEntry, keyed by its network name and public-key identifier and created
 * on first registration. A second map groups entries by key identifier alone, so a subject can be
 * found from a key. Accepted registrations are reported to the security monitor, raise
 * SubjectChanged and index the key. Lookups never create entries and return null or a default
 * status for unknown subjects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Store;

namespace BRIVOTEC.Security
{
	public class CertificateStore : ICertificateStore 
	{
		public string Tag;
		/// <summary>
		/// Keyed by DeriveIndexKey: network name "a" with key identifier "K" gives "a:K".
		/// </summary>
		private readonly Dictionary<string, SubjectEntry> _entries;
		/// <summary>
		/// Maps a key identifier to every entry whose subject uses that key; several network names
		/// may share one key.
		/// </summary>
		private readonly Dictionary<string, HashSet<SubjectEntry>> _keymap;

		public IEnumerable<CertificateSubjectStatus> Certificates {
			get {
				return _entries.Values.Select(e => e.Status).ToList();
			}
		}

		public event CertificateStoreEventHandler SubjectChanged;

		public CertificateStore()
		{
			_entries = new Dictionary<string, SubjectEntry>();
			_keymap  = new Dictionary<string, HashSet<SubjectEntry>>();
		}

		bool Verbose => ClassTrace.IsTraceEnabled(typeof(BRIVOTECCertificateStoreTraceFlag));

		public override string ToString() => GetType().Name + (Tag == null ? null : "(" + Tag + ")");
		
		protected void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
				Log.Create(LogSeverity.network)
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
		}

		public bool RegisterCertificate(Certificate certificate)
		{
			Subject sj = certificate.Subject;
			// The entry is created even when the certificate is then refused, so a failed
			// registration still leaves the subject entry in the store.
			SubjectEntry entry = GetEntry(sj, true);
			bool registered = entry.Register(certificate);

			if (registered)
			{
				CUBESecurityMonitor.Report(SecurityEventCode.NodeContingentCertAccepted, certificate, this);

				var status = entry.Status;
				SubjectChanged?.Invoke(this, new CertificateStoreEventArgs(status));

				// The key is indexed only after acceptance, so GetOtherNodeCert4765 sees only
				// subjects with an accepted certificate.
				RegisterCertificateKey(entry, certificate);
			}

			return registered;
		}

		void RegisterCertificateKey(SubjectEntry entry, Certificate certificate)
		{
			string keyidx = certificate.Subject.PublicKey.KeyIdentifier;

			HashSet<SubjectEntry> entries;
			if (!_keymap.TryGetValue(keyidx, out entries))
			{
				entries = new HashSet<SubjectEntry>();
				_keymap.Add(keyidx, entries);
			}

			// HashSet ignores repeats, so registering another certificate for the same subject
			// adds no duplicate.
			entries.Add(entry);
		}

		public CertificateSubjectStatus LookupSubjectStatus(Subject subject)
		{
			// Unknown subjects get a new default status instead of null.
			return GetEntry(subject, false)?.Status ?? new CertificateSubjectStatus();
		}

		public Certificate LookupSubjectCertificate(Subject subject)
		{
			Certificate cert = null;
			SubjectEntry entry = GetEntry(subject, false);
			if (entry != null)
				cert = entry.Certificate;

			return cert;
		}

		/// <summary>
		/// Returns the subject's certificate that signer signed, chosen by the disposition and
		/// signature recorded in the signer's entry; null when either is unknown.
		/// </summary>
		public Certificate LookupCertificate(Subject subject, Subject signer)
		{
			Certificate cert = null;
			SubjectEntry entry = GetEntry(subject, false);
			if (entry != null)
			{
				SignerEntry signerentry = entry.GetSignerEntry(signer);
				if (signerentry != null)
					cert = entry.GetCertificate(signerentry.Disposition, signerentry.Signature);
			}

			return cert;
		}

		/// <summary>
		/// Builds a new active certificate for every subject signed by signer, carrying only that
		/// signer's signature rather than the stored certificate.
		/// </summary>
		public Certificate[] GetPeerCertificates(Subject signer)
		{
			var list = new List<Certificate>();

			lock (_entries)
			{
				foreach (var kvp in _entries)
				{
					SubjectEntry entry = kvp.Value;
					SignerEntry signerentry = entry.GetSignerEntry(signer);
					if (signerentry != null)
					{
						Certificate cert
							= new Certificate() {
								Disposition = CertificateDisposition.Active,
								Subject = entry.Subject,
								Signatures = new Signature[] { signerentry.Signature }
							};
						list.Add(cert);
					}
				}
			}

			return list.ToArray();
		}

		/// <summary>
		/// True only when both subjects are known and each holds an active signer entry for the
		/// other; trust in one direction only returns false.
		/// </summary>
		public bool AreMutuallyTrusting(Subject left, Subject right)
		{
			SubjectEntry leftentry = GetEntry(left, false);
			if (leftentry != null)
			{
				SubjectEntry rightentry = GetEntry(right, false);
				if (rightentry != null)
				{
					SignerEntry sleft = leftentry.GetSignerEntry(right);
					if (sleft != null && sleft.IsActive)
					{
						SignerEntry sright = rightentry.GetSignerEntry(left);
						if (sright != null)
							return sright.IsActive;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// With no name, the key identifier must map to a single subject or this throws; with a
		/// name, the entry of that network name is returned, or null when none matches or the key
		/// is unknown.
		/// </summary>
		public Subject GetOtherNodeCert4765(string keyid, string name)
		{
			Subject other = null;

			HashSet<SubjectEntry> entries;
			if (_keymap.TryGetValue(keyid, out entries))
			{
				if (name == null)
				{	
					if (1 < entries.Count)
						throw new InvalidOperationException("E4765-03: multiple subject entries exist for given key-identifier.");
					other = entries.First().Certificate.Subject;
				}
				else
					other = entries.Where(e => e.Subject.NetworkName == name)?.FirstOrDefault()?.Subject;
			}

			return other;
		}

		/// <summary>
		/// Lookup and creation share the _entries lock, so two registrations of a new subject end
		/// up with one entry.
		/// </summary>
		SubjectEntry GetEntry(Subject subject, bool createif)
		{
			string key = DeriveIndexKey(subject);

			SubjectEntry entry;
			lock (_entries)
			{
				if (!_entries.TryGetValue(key, out entry) && createif)
				{	
					entry = new SubjectEntry(this, subject);
					_entries.Add(key, entry);
	
					Trace(Verbose, "M4068-04: subject [" + subject + "] entry created.");
				}
			}

			return entry;
		}

		string DeriveIndexKey(Subject subject)
		{
			return subject.NetworkName + ":" + subject.PublicKey.KeyIdentifier;
		}
	}		
}
