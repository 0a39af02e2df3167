/*
 * Keeps a set of trusted root certificates, loaded from embedded assembly resources and from a
 * directory of .cer files, and answers lookup, trust and list queries through a state machine
 * driven by queued events. Public methods queue an event and either return its task or block on
 * its result, while the handlers share one subject-keyed map of certificate entries. The first
 * query moves the object into Loading, which starts a background load. Queries arriving meanwhile
 * are parked in a waiter queue and replayed once loading completes and the state becomes Ready, or
 * completed with the error if it becomes Failed. Each entry keeps the certificates of one subject,
 * deduplicated by hash, and exposes only those within their validity period.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Common;
using Common.Collections;
using Common.Stateful;
using DORLERIA.Configuration;
using DORLERIA.Diagnostics;
using DORLERIA.Security.Abstract;

namespace DORLERIA.Security
{
    /// <summary>
    /// Manages PFX root certificates.
    /// </summary>
    public class PfxRootCertificates :
        StatefulObject,
        ICertificateTrustManager
    {
        #region Static fields

        /// <summary>
        /// The shared instance is built on the first read of Instance, taking the directory from
        /// configuration at that moment; the public constructor can still create separate
        /// instances.
        /// </summary>
        private static readonly Lazy<PfxRootCertificates> _instance =
            new Lazy<PfxRootCertificates>(
                () => new PfxRootCertificates(DORLERIAConfiguration.TrustedRootsDirectory));

        #endregion // Static fields

        public PfxRootCertificates(string directory)
        {
            // A null directory is rejected at construction, so the background load always has a
            // path to search or create.
            TrustedRootsDirectory = directory
                ?? throw new ArgumentNullException(
                    nameof(directory));
            Cache = new PfxCertificateCache(null);

            // Each event type is routed to one handler. The query, reload and set handlers
            // complete their own events, while LoadingCompleted and Error only drive state
            // changes.
            AddHandler<RootGetEvent>(ProcessRootGet);
            AddHandler<RootIsTrustedEvent>(ProcessRootIsTrusted);
            AddHandler<LoadingCompletedEvent>(ProcessLoadingCompleted);
            AddHandler<SetTrustedRootEvent>(ProcessSetTrustedRoot);
            AddHandler<RootListEvent>(ProcessRootList);
            AddHandler<ReloadEvent>(ProcessReload);
            AddHandler<ErrorEvent>(ProcessError);
        }

        #region Static properties

        /// <summary>
        /// Gets the singleton instance.
        /// </summary>       
        public static PfxRootCertificates Instance => _instance.Value;

        #endregion // Static properties

        #region Properties

        /// <summary>
        /// Evaluated on every access rather than cached, so each trace call checks the flag anew.
        /// </summary>
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIARootCertificateVerboseTraceFlag));

        /// <summary>
        /// Reading this property blocks until the list query completes, which on first use includes
        /// the whole initial load.
        /// </summary>
        public IEnumerable<X509Certificate2> RootCertificates => GetRootCertificates();

        public string TrustedRootsDirectory { get; }

        public ICertificateCache Cache { get; }

        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(DORLERIARootCertificateEventsTraceFlag));

        #endregion // Properties

        #region Event processing

        /// <summary>
        /// Entering Loading starts LoadMaps on a separate task, so resource and directory I/O does
        /// not run inside event processing. Entering Ready replays the parked events through
        /// QueueEvent, so they pass through their handlers again and now find Ready. For Failed,
        /// waiter completion is deferred so that callers resumed by it already observe the Failed
        /// state.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            //  if we are entering the loading state...
            if (snew is Loading)
                //      ... start loading maps in the background (asynchronously)
                Task.Factory.StartNew(LoadMaps);
            //  .. if we are entering the ready state...
            else if (State is Ready)
                //  ... requeue any waiters
                _waiters.Requeue(e => QueueEvent(e));
            //  ... otherwise if we are entering the failed state...
            else if (State is Failed failed)
            {
                //  ... make sure we call completion AFTER we set the state to failed
                DeferredCompletionWorker.Instance.QueueWork(() =>
                    _waiters.Complete(failed.Error));
            }
        }

        /// <summary>
        /// This event arrives from the background load. Outside Loading, for example after an error
        /// has already moved the object to Failed, it is reported rather than applied.
        /// </summary>
        private void ProcessLoadingCompleted(LoadingCompletedEvent e)
        {
            if (State is Loading)
                SetState(new Ready());
            else
                ReportUnhandledEvent(e);
        }

        /// <summary>
        /// Only the first error is kept, so parked waiters are completed with it. The shown
        /// handlers have no path out of Failed, and later queries and reloads throw there.
        /// </summary>
        private void ProcessError(ErrorEvent e)
        {
            if (!(State is Failed))
                SetState(new Failed(e.Error));
        }

        private void ProcessRootGet(RootGetEvent e)
        {
            // The event is left uncompleted only when Enqueue reports it was parked. Every other
            // path, including exceptions from SetState or the search, completes it once below with
            // the captured error.
            var requeue = false;
            Exception error = null;

            try
            {
                // The first query triggers loading and then takes the Loading branch, so this same
                // event is parked until the load finishes.
                if (State is Initial)
                    SetState(new Loading());

                // Any other state, such as Failed, makes the query fail with E4993-06.
                if (State is Loading)
                    requeue = _waiters.Enqueue(e);
                else if (State is Ready)
                    e.Result = SearchBySubjectDN(e.Parameters);
                else
                    throw new InvalidOperationException($"E4993-06: cannot read in state [{State}].");
            }
            catch (Exception x) { error = x; }

            if (!requeue)
                e.Complete(error);
        }

        private void ProcessRootIsTrusted(RootIsTrustedEvent e)
        {
            var requeue = false;
            Exception error = null;

            var t = e.Parameters;

            try
            {
                if (State is Initial)
                    SetState(new Loading());

                if (State is Loading)
                    requeue = _waiters.Enqueue(e);
                else if (State is Ready)
                {
                    // GetEntry creates an empty entry for an unknown subject, so the map gains an
                    // entry for every subject ever checked. Contains only matches currently valid
                    // certificates, so an expired copy held in the entry is not trusted.
                    var ce = GetEntry(t.SubjectName);
                    e.Result = ce.Contains(t);

                    // A certificate that came from neither the resources nor the directory is
                    // still trusted if it is self-signed and present in a platform Root store.
                    if (!e.Result && IsRootTrustedByPlatform(t))
                    {
                        //  register the certificate so it will be included in the `Certificates` collection
                        ce.AddCertificate(t, "(certificate-store)");
                        // After this, later checks of the same certificate are answered from the
                        // entry without opening the stores, for as long as it is within its
                        // validity period.
                        e.Result = true;
                    }
                }
                else
                    throw new InvalidOperationException($"E4993-06: cannot read in state [{State}].");
            }
            catch (Exception x) { error = x; }

            if (!requeue)
                e.Complete(error);
        }

        private void ProcessRootList(RootListEvent e)
        {
            var requeue = false;
            Exception error = null;

            try
            {
                if (State is Initial)
                    SetState(new Loading());

                if (State is Loading)
                    requeue = _waiters.Enqueue(e);
                else if (State is Ready)
                    e.Result = _map.Values.SelectMany(j => j.ActiveCertificates).ToArray();
                else
                    throw new InvalidOperationException($"E4993-06: cannot read in state [{State}].");
            }
            catch (Exception x) { error = x; }

            if (!requeue)
                e.Complete(error);
        }

        /// <summary>
        /// Initial and Ready both move to Loading, which starts a fresh background pass. The map is
        /// not cleared, so a reload adds certificates from new files while files already seen are
        /// skipped as duplicates by hash. In Failed the reload throws E5001-11.
        /// </summary>
        private void ProcessReload(ReloadEvent e)
        {
            var requeue = false;
            Exception error = null;

            try
            {
                // On replay from the waiter queue this flag is already set, so the event skips
                // straight to completion with no error instead of starting another load.
                if (!e.WasQueued)
                {
                    if (State is Initial)
                        SetState(new Loading());
                    else if (State is Ready)
                        SetState(new Loading());

                    // A reload arriving while a load is already running does not start another
                    // one; it waits for the current pass.
                    if (State is Loading)
                    {
                        //  mark it as "queued" so when the certificates are loaded, it does NOT reset the state...
                        e.WasQueued = true;

                        requeue = _waiters.Enqueue(e);
                    }
                    else
                        throw new InvalidOperationException($"E5001-11: cannot reload in state [{State}].");
                }
            }
            catch (Exception x) { error = x; }

            if (!requeue)
                e.Complete(error);
        }

        /// <summary>
        /// Registration ignores the state. It can run before loading, during the background load
        /// (where the lock on _map in RegisterCertificate applies), or after Failed, and it never
        /// starts loading itself.
        /// </summary>
        private void ProcessSetTrustedRoot(SetTrustedRootEvent e)
        {
            Exception error = null;
            try { RegisterCertificate(e.Parameters, "(custom)"); }
            catch (Exception x) { error = x; }
            e.Complete(error);
        }

        #endregion // Event processing

        #region API

        /// <summary>
        /// Reloads certificates.
        /// </summary>
        public Task Reload()
        {
            // The task completes when the load pass started or joined by this reload has finished,
            // and faults with the load error if that pass fails.
            return QueueEvent(new ReloadEvent()).Task;
        }

        public Task SetTrustedRoot(X509Certificate2 cert)
        {
            return QueueEvent(new SetTrustedRootEvent(cert)).Task;
        }

        public IEnumerable<X509Certificate2> TryGetRootCertificate(X500DistinguishedName issuername)
        {
            // These three methods block until the handler completes the event, which on first use
            // includes the whole background load.
            return QueueEvent(new RootGetEvent(issuername)).WaitAndValidate().Result;
        }

        public bool IsRootCertificate(X509Certificate2 cert)
        {
            return QueueEvent(new RootIsTrustedEvent(cert)).WaitAndValidate().Result;
        }

        public IEnumerable<X509Certificate2> GetRootCertificates()
        {
            return QueueEvent(new RootListEvent()).WaitAndValidate().Result;
        }

        /// <summary>
        /// Returns true if the certificate is self-signed and is installed in
        /// CurrentUser or LocalMachine's Root (Trusted Root CA) store.
        /// </summary>
        public static bool IsRootTrustedByPlatform(X509Certificate2 cert)
        {
            // A certificate that is not self-signed is rejected before any store is opened.
            // CurrentUser is searched first, and LocalMachine only when no match is found there.
            if (cert == null) throw new ArgumentNullException(nameof(cert));

            if (!IsSelfSigned(cert)) return false;

            if (IsInStore(cert, StoreName.Root, StoreLocation.CurrentUser)) return true;
            if (IsInStore(cert, StoreName.Root, StoreLocation.LocalMachine)) return true;

            return false;
        }

        #endregion // API

        #region Support functions

        private static bool IsSelfSigned(X509Certificate2 cert)
        {
            //  actually, raw-data comparison is not enough; but it is sufficient for our purposes
            return cert.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData);
        }

        private static bool IsInStore(X509Certificate2 cert, StoreName name, StoreLocation location)
        {
            // The store is disposed in finally. Any failure to open or enumerate it counts as not
            // found rather than an error. Matching is by thumbprint, ignoring case, and a store
            // certificate without a thumbprint never matches.
            var store = new X509Store(name, location);

            try
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.OfType<X509Certificate2>().Any(c =>
                    c.Thumbprint?.Equals(cert.Thumbprint, StringComparison.OrdinalIgnoreCase) ?? false);
            }
            catch { return false; }
            finally { store.Dispose(); }
        }

        /// <summary>
        /// Gets the entry for the issuer name; and if no entry is found 
        /// creates one.
        /// </summary>
        private CertificateEntry GetEntry(X500DistinguishedName dn)
        {
            {
                // There is no locking here. RegisterCertificate calls this under the _map lock,
                // and the DN comparer decides which names share an entry.
                if (!_map.TryGetValue(dn, out var ce))
                {
                    ce = new CertificateEntry(dn);
                    _map.Add(dn, ce);

                    Trace(Verbose, $"M4993-10: certificate {dn.Name.Quote()} entry created.");
                }

                return ce;
            }
        }

        /// <summary>
        /// Loads embedded and directory certificates in the background.
        /// </summary>
        /// <remarks>This is to be performed on a non-holding thread.</remarks>
        private void LoadMaps()
        {
            // Embedded certificates are registered before directory ones. Because entries
            // deduplicate by hash, a directory file identical to a resource adds nothing. A
            // failure reaching this catch becomes an ErrorEvent, so the waiters are failed instead
            // of being left pending.
            try
            {
                LoadEmbeddedMap();
                LoadCertificateMap();
            }
            catch (Exception x)
            {
                x = x.PruneToSignificant();
                Warning(true, $"E5003-06: certificate trust loading failed: {x.Message}", x);

                QueueEvent(new ErrorEvent(x));
            }
        }

        /// <summary>
        /// Populates map of embedded X.509 root certificates
        /// from the assembly resources.
        /// </summary>
        /// <remarks>This is to be performed on a non-holding thread.</remarks>
        private void LoadEmbeddedMap()
        {
            // Any exception while reading or parsing one resource is logged, and the loop moves on
            // to the next resource.
            var resources = new List<string>
            {
                "bralera-root-ca-production.cer",
                "bralera-root-ca-development.cer",
                "gdrootclass2.cer"
            };

            foreach (var resource in resources)
            {
                try
                {
                    using (var stream = GetType().Assembly.GetResourceStream(resource))
                    using (var memory = new MemoryStream())
                    {
                        // The stream is buffered into memory because the certificate constructor
                        // used here takes a byte array.
                        stream.CopyTo(memory);
                        var cert = new X509Certificate2(memory.ToArray());
                        RegisterCertificate(cert, "resource:" + resource);
                    }
                }
                catch (Exception x)
                {
                    Warning(Verbose, $"W5001-15: certificate resource {resource.Quote()} was not loaded:", x);
                }
            }
        }

        /// <summary>
        /// Populates map of X.509 root certificates
        /// from the trusted roots directory.
        /// </summary>
        /// <remarks>This is to be performed on a non-holding thread.</remarks>
        private void LoadCertificateMap()
        {
            try
            {
                var path = TrustedRootsDirectory;
                // A missing directory is created, so a first run finds an empty directory instead
                // of raising an error.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    Trace(Verbose, $"M4993-09: directory {path.Quote()} created.");
                }

                Trace(Verbose, $"M5001-13: searching directory {path.Quote()} ...");

                // Only files matching *.cer in the directory itself are read. A file that cannot
                // be parsed is logged and skipped.
                foreach (var filename in Directory.GetFiles(path, "*.cer"))
                    try
                    {
                        var cert = new X509Certificate2(File.ReadAllBytes(filename));
                        RegisterCertificate(cert, filename);
                    }
                    catch (Exception x)
                    {
                        Warning(Verbose, $"W4993-08: certificate file {filename.Quote()} was not loaded:", x);
                    }

                // Completion is queued only after every file has been handled. An exception while
                // creating or listing the directory queues ErrorEvent instead, moving the object
                // to Failed.
                QueueEvent(new LoadingCompletedEvent());
            }
            catch (Exception x)
            {
                QueueEvent(new ErrorEvent(x));
            }
        }

        private void RegisterCertificate(X509Certificate2 certificate, string filename)
        {
            // The lock covers both the entry lookup or creation and the add, because this runs on
            // the background loading task as well as inside event handlers. The source name is
            // stored with the certificate and passed to the trace.
            lock (_map)
            if (GetEntry(certificate.SubjectName).AddCertificate(certificate, filename))
                Trace(Verbose,
                    $"M5001-10: certificate {certificate.Subject.Quote()} ({certificate.GetCertHashString()}) inserted.",
                    filename);
        }

        /// <summary>
        /// Returns the entry's cached active list for an exact match under the map's comparer. A
        /// subject that was never registered gets an empty array and a warning.
        /// </summary>
        private X509Certificate2[] SearchBySubjectDN(X500DistinguishedName argument)
        {
            X509Certificate2[] getLegacyRoot()
            {
                {
                    if (_map.TryGetValue(argument, out var ce))
                        return ce.ActiveCertificates;

                    Warning(Verbose, $"M5001-12: issuer {argument.Name.Quote()} no certificate available.");

                    return new X509Certificate2[0];
                }
            }

            return getLegacyRoot();
        }

        /// <summary>
        /// Both bounds are inclusive and are compared with the current time. An entry evaluates
        /// this only when its active list is rebuilt.
        /// </summary>
        private static bool IsCertificateActive(X509Certificate2 cert)
        {
            var now = DateTime.UtcNow;
            return now >= cert.NotBefore && now <= cert.NotAfter;
        }

        #endregion // Support functions

        #region State classes

        private class Loading : StateBase
        {
        }

        private class Ready : StateBase
        {
        }

        /// <summary>
        /// Carries the error from the first ErrorEvent; parked waiters are completed with it.
        /// </summary>
        private class Failed : StateBase
        {
            public Failed(Exception error)
            {
                this.Error = error;
            }

            public Exception Error { get; }
        }

        #endregion // State classes

        #region Event classes

        private class LoadingCompletedEvent : EventBase
        {
        }

        private class RootGetEvent : WaitableEventTaskBase<X500DistinguishedName, X509Certificate2[]>
        {
            public RootGetEvent(X500DistinguishedName parameters)
                : base(parameters)
            {
            }
        }

        private class RootIsTrustedEvent : WaitableEventTaskBase<X509Certificate2, bool>
        {
            public RootIsTrustedEvent(X509Certificate2 parameters)
                : base(parameters)
            {
            }
        }

        private class RootListEvent : WaitableEventTaskBase<X509Certificate2[]>
        {
            public RootListEvent()
            {
            }
        }

        private class ReloadEvent : WaitableEventTaskBase<int>
        {
            /// <summary>
            /// True if this event was already queued while loading.
            /// </summary>
            public bool WasQueued;
        }

        private class SetTrustedRootEvent : WaitableEventTaskBase<X509Certificate2, int>
        {
            public SetTrustedRootEvent(X509Certificate2 parameters)
                : base(parameters)
            {
            }
        }

        private class ErrorEvent : EventBase
        {
            public ErrorEvent(
                Exception error)
            {
                Error = error;
            }

            public Exception Error { get; }
        }

        #endregion // Event classes

        #region CertificateEntry

        /// <summary>
        /// Holds every certificate registered under one subject, keyed by hash, together with the
        /// source names in insertion order and a lazily rebuilt list of the ones currently valid.
        /// </summary>
        private class CertificateEntry
        {
            public CertificateEntry(X500DistinguishedName subjectdn)
            {
                Invalidate();
            }

            public X509Certificate2[] ActiveCertificates => _active.Value;

            #region Computed

            /// <summary>
            /// Replacing the Lazy discards the cached list, and the next read recomputes it.
            /// Because the list is cached, validity is judged at the first read after the last add,
            /// so a certificate that expires later stays listed until another add for this subject.
            /// </summary>
            private void Invalidate()
            {
                _active = new Lazy<X509Certificate2[]>(Validate);
            }

            /// <summary>
            /// Newest expiry comes first. With two valid certificates for one subject, the one with
            /// the later NotAfter is at index 0.
            /// </summary>
            private X509Certificate2[] Validate() =>
                _reported.Values
                    .Where(IsCertificateActive)
                    .OrderByDescending(c => c.NotAfter)
                    .ToArray();

            #endregion // Computed

            /// <summary>
            /// Add a certificate to this entry.
            /// </summary>
            /// <returns><c>True</c> if the certificate was not already present.</returns>
            public bool AddCertificate(X509Certificate2 c, string filename)
            {
                // The hash, not the subject, is the duplicate key. A renewed certificate with the
                // same subject adds a second item, while reading the same file again adds nothing,
                // and its source name is recorded only on the first add.
                var hash = c.GetCertHash();

                if (!_reported.ContainsKey(hash))
                {
                    _reported.Add(hash, c);
                    _filenames.Add(filename);

                    Invalidate();

                    return true;
                }

                return false;
            }

            public bool Contains(X509Certificate2 c)
            {
                return ActiveCertificates.Any(e =>
                    e.GetCertHashString() == c.GetCertHashString());
            }

            #region State

            private Lazy<X509Certificate2[]> _active;

            /// <summary>
            /// Arrays compare by reference by default, so the comparer given here decides when two
            /// hashes count as the same certificate.
            /// </summary>
            private readonly Dictionary<byte[], X509Certificate2> _reported =
                new Dictionary<byte[], X509Certificate2>(new ByteArrayComparer());

            private readonly OrderedSet<string> _filenames = new OrderedSet<string>();

            #endregion // State
        }

        #endregion // CertificateEntry

        #region State

        /// <summary>
        /// Holds events parked during Loading. They are replayed when the state becomes Ready, or
        /// completed with the error when it becomes Failed.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _waiters =
            new WaitableEventQueue<WaitableEvent>();

        /// <summary>
        /// Keyed by subject DN through the given comparer. Entries are added by RegisterCertificate
        /// under its lock, and also by GetEntry when a trust check meets a new subject.
        /// </summary>
        private readonly Dictionary<X500DistinguishedName, CertificateEntry> _map =
            new Dictionary<X500DistinguishedName, CertificateEntry>(new DistinguishedNameComparer());

        #endregion // State
    }
}
