/*
 * Keeps certificates grouped by subject DN in memory, keyed by the SHA-1 hex of the DN's encoded
 * bytes, and stores each group as a PKCS#7 file named after that key in Directory. A lookup checks
 * the map first; on a miss it queues a LoadEvent and blocks on its task while ProcessLoad reads
 * the file, keeps unexpired certificates and fills a new entry. Adding certificates marks entries
 * modified and queues a ModifiedEvent, whose handler writes each modified entry to its file and
 * clears the flag. Both handlers run from the StatefulObject event queue and are bound in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Common;
using Common.Collections;
using Common.Stateful;

using DORLERIA.Security.Abstract;

namespace DORLERIA.Security
{
    public class PfxCertificateCache : StatefulObject, ICertificateCache
    {
        private class ModifiedEvent : StatefulObject.EventBase { }
        /// <summary>
        /// Carries the DN to load and returns the filled SubjectEntry; ProcessLoad assigns Result
        /// only when the file yields certificates.
        /// </summary>
        private class LoadEvent : StatefulObject.WaitableEventTaskBase<X500DistinguishedName, SubjectEntry>
        {
            public LoadEvent(X500DistinguishedName parameters) : base(parameters)
            {

            }
        }

        /// <summary>
        /// Holds the certificates for one subject DN and a modified flag that selects the entry for
        /// writing on the next ModifiedEvent.
        /// </summary>
        private class SubjectEntry
        {
            private readonly OrderedSet<X509Certificate2> _certificates;

            public IEnumerable<X509Certificate2> Certificates => GetCertificates();
            private PfxCertificateCache Parent { get; }

            public X500DistinguishedName Name { get; }
            public bool IsModified { get; private set; }
            public string SubjectNameHashString { get; }

            public SubjectEntry(PfxCertificateCache parent, X500DistinguishedName dn, string dnhash)
            {
                Name = dn ?? throw new ArgumentNullException(nameof(dn));
                SubjectNameHashString = dnhash;
                Parent = parent;

                // The comparer decides which certificates count as already present in
                // AddCertificate.
                this._certificates = new OrderedSet<X509Certificate2>(new CertificateComparer());
            }

            /// <summary>
            /// A certificate not already present replaces the whole set, so an entry holds at most
            /// one certificate: adding A then B leaves only B, and adding A again leaves only A.
            /// The stored copy is rebuilt from the encoded bytes, so no private key on the caller's
            /// object is carried into the cache. Returns true only when the set changed.
            /// </summary>
            public bool AddCertificate(X509Certificate2 cert)
            {
                bool added = false;
                lock (_certificates)
                    if (!_certificates.Contains(cert))
                    {
                        _certificates.Clear();
                        cert = new X509Certificate2(cert.RawData);
                        _certificates.Add(cert);
                        IsModified = true;
                        added = true;
                    }
                return added;
            }

            public void ClearModified()
            {
                IsModified = false;
            }

            private IEnumerable<X509Certificate2> GetCertificates()
            {
                IEnumerable<X509Certificate2> result;
                // Copying under the lock gives callers a snapshot that later adds cannot change
                // while they enumerate.
                lock (_certificates)
                    result = _certificates.ToList(); // clone

                return result;
            }

        } // SubjectEntry

        //  Subject DN object indexer.
        //
        private readonly Dictionary<string, SubjectEntry> _subjectmap;

        public string Directory { get; }

        public PfxCertificateCache(string directory = null)
        {
            // Use the explicit directory, if any, otherwise
            // use the DORLERIA certificate cache directory.
            //
            Directory = directory ?? Configuration.DORLERIAConfiguration.CertificateCacheDirectory;

            _subjectmap = new Dictionary<string, SubjectEntry>();

            // Binds each event type to its handler, which runs when an event of that type is
            // processed from the queue.
            AddHandler<ModifiedEvent>(ProcessModified);
            AddHandler<LoadEvent>(ProcessLoad);
        }
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(PfxCertificateCache));


        //  Adds all certificates into the cache store of the provider.
        //
        public void AddToCache(IEnumerable<X509Certificate2> certs)
        {
            bool anyadded = false;
            // Every certificate is added even after one succeeds, and one ModifiedEvent covers the
            // whole batch.
            foreach (var cert in certs)
            {
                if (AddToCache(cert)) anyadded = true;
            }
            // Queue the storage only if there was something added.
            //
            if (anyadded) QueueEvent(new ModifiedEvent());
        }

        //  Returns all certificates which subject name matches the argument.
        //
        public IEnumerable<X509Certificate2> LookupBySubjectName(X500DistinguishedName dn)
        {
            // The cache contains only selected subjects, and the selection is
            // lazily loaded on request.
            //
            SubjectEntry entry = GetEntry(dn, false);

            // Blocks on the load task until ProcessLoad completes it; when no file or no unexpired
            // certificate is found, the entry stays null and an empty list is returned.
            if (entry == null) entry = QueueEvent(new LoadEvent(dn)).Task.Result;

            IEnumerable<X509Certificate2> result = entry == null
                ? new List<X509Certificate2>()
                : entry.Certificates;

            // Traced only when Verbose; an empty result is logged at error severity, a hit at
            // debug.
            Trace(Verbose, result.Any() ? LogSeverity.debug : LogSeverity.error,
                $"R5124-06: PFX cache {dn.Format(false).Quote()} found {result.Count()} certificate(s):", result.ToDebugString());

            return result;
        }

        //  Clears the cache.
        //  Added for testing.
        //
        public void Clear()
        {
            // Empties memory only; files in Directory remain and are reloaded by the next lookup
            // of their subject.
            lock (_subjectmap) _subjectmap.Clear();
        }

        // EVENT PROCESSING:
        //
        private void ProcessModified(ModifiedEvent e)
        {
            SubjectEntry[] modified;
            lock (_subjectmap)
            {
                // Taking a snapshot under the lock lets file writing run without holding the map
                // lock.
                modified = _subjectmap.Values.Where(s => s.IsModified).ToArray();
            }
            // No locking needed for the modified entries, since we're the only client
            // who can change them.
            //
            foreach (var entry in modified)
            {
                WriteEntry(entry);
                entry.ClearModified();
            }
        }

        private void ProcessLoad(LoadEvent e)
        {
            X500DistinguishedName dn = e.Parameters;
            Exception error = null;
            try
            {
                X509Certificate2Collection cert2col = TryReadFile(dn);
                if (cert2col != null && 0 < cert2col.Count)
                {
                    // Creates the entry, or reuses one that an AddToCache call created meanwhile.
                    var entry = GetEntry(dn, true);
                    foreach (var cert in cert2col)
                    {
                        // Since each new certificate replaces the set, after this loop the entry
                        // holds one certificate equal to the last one in the file, and is flagged
                        // for rewriting on the next ModifiedEvent.
                        entry.AddCertificate(cert);
                    }

                    // Set the result for the waiting load event.
                    e.Result = entry;
                }
            }
            catch (Exception ex)
            {
                // We're in async mode, cannot toss errors to
                // the calling thread.
                error = ex;
            }
            // Completed on both paths so the blocked lookup is always released, with any caught
            // error passed along.
            e.Complete(error);
        }

        //  Adds the certificate reference into the cache store of the provider.
        //
        private bool AddToCache(X509Certificate2 cert)
            => GetEntry(cert.SubjectName, true).AddCertificate(cert);

        /// <summary>
        /// With createif false a miss returns null; with true a new entry is registered under the
        /// DN hash.
        /// </summary>
        private SubjectEntry GetEntry(X500DistinguishedName dn, bool createif)
        {
            string dnhashstr = GetDnHashString(dn);
            SubjectEntry entry;

            lock (_subjectmap)
            {
                if (!(_subjectmap.TryGetValue(dnhashstr, out entry)) && createif)
                {
                    entry = new SubjectEntry(this, dn, dnhashstr);
                    _subjectmap.Add(dnhashstr, entry);
                }
            }
            return entry;
        }

        private static string GetDnHashString(X500DistinguishedName dn)
        {
            // Keys on the encoded bytes, so two DNs that read the same but use different string
            // encodings map to different entries and files.
            return dn.RawData.ToSHA1().ToHex();
        }

        private const string FileExtension = ".p7b";

        /// <summary>
        /// Yields the same path as GetFileName(dn) for the entry's DN, because the entry keeps the
        /// hash computed by GetDnHashString.
        /// </summary>
        private string GetFileName(SubjectEntry entry)
        {
            return Path.Combine(Directory, entry.SubjectNameHashString) + FileExtension;
        }

        private string GetFileName(X500DistinguishedName dn)
        {
            return Path.Combine(Directory, GetDnHashString(dn)) + FileExtension;
        }

        private void WriteEntry(SubjectEntry entry)
        {
            var certs = new X509Certificate2Collection(entry.Certificates.ToArray());

            //  Export the contents of the collection as PFX/PKCS#7.
            //
            byte[] buf = certs.Export(X509ContentType.Pkcs7);
            string path = GetFileName(entry);

            File.WriteAllBytes(path, buf);

            Trace(Verbose, $"M5124-03: PFX cache {entry.Name.Format(false).Quote()} stored:", path);
        }

        private X509Certificate2Collection TryReadFile(X500DistinguishedName dn)
        {
            X509Certificate2Collection result = null;
            // One timestamp is used for the whole expiry check.
            var now = DateTime.UtcNow;

            string path = GetFileName(dn);
            try
            {
                if (File.Exists(path))
                {
                    byte[] image = File.ReadAllBytes(path);
                    X509Certificate2Collection col = new X509Certificate2Collection();
                    col.Import(image);

                    // Keeps certificates whose NotAfter has not passed; NotBefore is not checked.
                    var retained = col.Cast<X509Certificate2>()
                        .Where(e => now <= e.NotAfter)
                        .ToArray()
                        ;

                    if (retained.Length > 0)
                    {
                        result = new X509Certificate2Collection(retained);
                        Trace(Verbose, $"M5124-05: PFX cache {dn.Format(false).Quote()} loaded {result.Count} certificate(s):", path);
                    }
                    else Warning(true, $"W5150-06: PFX cache found {col.Count} certificates, but none of them was good.");

                } // IF File.Exists(path)
            }
            catch (Exception ex)
            {
                // Read or parse errors are only logged; result stays null, so the lookup returns
                // an empty list.
                Warning(true, $"W5124-07: PFX cache loading error.", ex, path);
            }
            return result;
        }

    } // PfxCertificateCache
}
