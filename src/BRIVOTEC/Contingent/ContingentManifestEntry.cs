/*
 * Drives the fetching of one contingent's manifest as an event-driven state machine. A request in
 * the initial state moves it to CacheLookup, which searches the cache folders, and a miss moves it
 * on to Retrieval, which downloads from the preview server. Success reaches Ready, and an error
 * reaches Failed. Requests that arrive during lookup or retrieval wait in a queue, which is
 * completed with the manifest or the error on entering Ready or Failed. State changes happen in
 * the event processors registered in the constructor, and the workers report back by queuing
 * events.
 */
namespace BRIVOTEC.Contingent {
    using System;
    using System.IO;

    using System.Threading.Tasks;
    using Common;
    using Common.Stateful;

    using System.Collections.Generic;
    using BRIVOTEC.Exceptions;
    using System.Net.Http;

    internal class ContingentManifestEntry : StatefulObject {
        public const string PreviewContingentLocation = "https://devel.manifests.example/Web/Preview/";
        #region Public Constructors
        public ContingentManifestEntry(ContingentManifestCache cache, string name) {
            ID = ObjectNumberFactory.GetNextID();
            Cache = cache ?? throw new ArgumentNullException("cache");
            ContingentName = name ?? throw new ArgumentNullException("name");
			_manifestwaiters = new WaitableEventQueue<GetManifestEvent>();
            // Each event type is bound to one processor; the workers never set a state themselves
            // but queue one of these events.
            this.AddHandler<GetManifestEvent>(ProcessGetManifest);
            this.AddHandler<CacheLookupEvent>(ProcessCacheLookup);
            this.AddHandler<RetrievalCompletedEvent>(ProcessRetrievalCompleted);    
            this.AddHandler<ErrorEvent>(ProcessError);
            Trace(Verbose, "M5204-05: contingent " + name.Quote() + " manifest entry created.");
        }
        #endregion
        #region External Properties
        protected ContingentManifestCache Cache {
            get;
        }
        public string ContingentName {
            get;
        }
        public int ID {
            get;
        }
        #endregion
        #region Implementation Data
        private readonly WaitableEventQueue<GetManifestEvent> _manifestwaiters;
        #endregion
        #region External Properties
        /// <summary>
        /// Each read queues a new request and returns its task, so repeated reads make separate
        /// waiters that are all completed when the entry settles.
        /// </summary>
        public Task<IContingentManifest> Manifest {
            get {
                var r = new GetManifestEvent();
                QueueEvent(r);
                return r.Task;
            }
        }
        #endregion
        #region Events
        private class GetManifestEvent : StatefulObject.WaitableEventTaskBase<IContingentManifest> {
            public GetManifestEvent() {

            }
        }
        private class CacheLookupEvent : StatefulObject.EventBase {
            public CacheLookupEvent(IContingentManifest manifest) {
                Manifest = manifest;
            }
            public IContingentManifest Manifest {
                get;
            }
        }
        private class RetrievalCompletedEvent : StatefulObject.EventBase {
            public RetrievalCompletedEvent(IContingentManifest manifest) {
                Manifest = manifest;
            }
            public IContingentManifest Manifest {
                get;
            }
        }
        private class ErrorEvent : StatefulObject.EventBase {
            public ErrorEvent(Exception error) {
                Error = error;
            }
            public Exception Error {
                get;
            }
        }
        #endregion
        #region States
        private class CacheLookup : StateBase {
            public CacheLookup() {
            }
        }
        private class Retrieval : StateBase {
            public Retrieval() {
            }
        }
        private class Ready : StateBase {
            public Ready(IContingentManifest manifest) {
                Manifest = manifest;
            }
            public IContingentManifest Manifest {
                get;
            }
        }
        private class Failed : StateBase {
            public Failed(Exception error) {
                Error = error;
            }
            public Exception Error {
                get;
            }
        }
        #endregion
        #region Overrides
        protected bool Verbose => false;
        protected override bool ShowEvents => false;
        public override string ToString() {
            return GetType().Name + "(" + ID.ToString() + ")";
        }
        /// <summary>
        /// Entering a state starts its work: CacheLookup searches folders and Retrieval starts the
        /// async download, while entering Ready or Failed releases every queued waiter with the
        /// manifest or the error.
        /// </summary>
        protected override void OnEnterState(StatefulObject.StateBase snew) {
            base.OnEnterState(snew);
            if (snew is CacheLookup) {
                TryCacheLookup();
            }
            else if (snew is Retrieval) {
                RetrievalWork();
            }
            else if (snew is Ready rdy) {
                _manifestwaiters.Complete(null, e => e.Result = rdy.Manifest);
            }
            else if (snew is Failed fld) {
                _manifestwaiters.Complete(fld.Error, null);
            }
        }
        #endregion
        #region Event Processors
        private void ProcessGetManifest(GetManifestEvent e) {
            bool enqw = false;
            Exception ex = null;
			try {
				if (State is Initial) {
					SetState(new CacheLookup());
				}
                // Requests that arrive while lookup or retrieval is running are parked until the
                // entry settles, and in Ready they get the manifest at once.
                if (State is CacheLookup || State is Retrieval) {
                    enqw = _manifestwaiters.Enqueue(e);
                }
                else if (State is Ready rdy) {
                    e.Result = rdy.Manifest;
				}
				else {
                    // Failed and any other state end up here, so after a failure every later
                    // request is completed with this error and the manifest is never fetched
                    // again.
                    throw new InvalidOperationException("E4776-08: manifest unavailable in state [" + State?.ToString() + "].");
                }
			}
			catch (Exception ex1) {
                ex = ex1;
            }
            // Only requests that were not parked are completed here, with ex null on success or
            // with the caught exception.
            if (enqw == false) {
                e.Complete(ex);
            }
        }

        private void ProcessCacheLookup(CacheLookupEvent e) {
            if (State is CacheLookup) {
                // A null manifest means no folder held a loadable file, which leads to remote
                // retrieval rather than to failure.
                if (e.Manifest != null) {
                    SetState(new Ready(e.Manifest));
                }
                else {
                    SetState(new Retrieval());
                }
            }
            else {
                ReportUnhandledEvent(e);
            }
        }
        private void ProcessRetrievalCompleted(RetrievalCompletedEvent e) {
            if (State is Retrieval) {
                ManifestToCache(e.Manifest);
				SetState(new Ready(e.Manifest));
			}
            else {
                ReportUnhandledEvent(e);
            }
        }
        /// <summary>
        /// Every state except Failed and Final, Ready included, moves to Failed on an error event,
        /// and a later error is reported instead of replacing the first.
        /// </summary>
        private void ProcessError(ErrorEvent e) {
            if (State is Failed || State is Final) {
                ReportUnhandledEvent(e);
            }
            else {
                SetState(new Failed(e.Error));
            }
        }
        #endregion
        #region Internal Methods
        private void TryCacheLookup() {
            try {
			    IContingentManifest result = null;
			    // Folders are tried in SearchPath order for the name plus .xml; a file that exists
			    // but fails to load is logged and the next folder is tried, and the first
			    // successful load ends the search.
			    foreach (var folder in Cache.SearchPath) {
				    var filepath = Path.Combine(folder, ContingentName + ".xml");
				    if (File.Exists(filepath)) {
					    try {
						    using (var filestream = File.OpenRead(filepath)) {
							    result = ContingentManifestReader.Load(filestream);
							    break;
						    }
					    } catch (Exception ex) {
						    Warning(true, "W4776-09: CUBE contingent manifest cache failed to load " + filepath.Quote() + ":", ex);
					    }
				    }
			    }
			    if (result == null) {
					Warning(true, "W5204-02: contingent " + ContingentName.Quote() + " manifest was not found in any of:\n" + Cache.SearchPath.ToSeparatorList("\n") + ".");
			    }
			    // The result, null on a miss, goes back as an event so that the state change
			    // happens in ProcessCacheLookup.
			    QueueEvent(new CacheLookupEvent(result));
			}
			catch (Exception ex) {
				QueueEvent(new ErrorEvent(ex));
			}
		}
        private void CacheLookupCompleted(Task<IContingentManifest> task) {
            var error = task.Exception;
        }

        private void ManifestToCache(IContingentManifest manifest) {
            Trace(true, LogSeverity.restraint, "M5248-23: TODO: write manifest cache.");
        }
		#endregion
		#region Workers
		/// <summary>
		/// A parse error from the loader is collected like a download error, and a null stream also
		/// leaves result null, so any failure ends in one ManifestNotFoundException that carries
		/// the gathered exceptions and becomes the Failed state's error.
		/// </summary>
		private async void RetrievalWork() {
            IContingentManifest result = null;
            var errors = new List<Exception>();
            try {
                Trace(true, "R5204-01: CUBE contingent " + ContingentName.Quote() + " manifest retrieval ...");
                try {
                    var stream = await RetreiveManifestFromPreviewServer();
                    if (stream != null) {
                        // Load only parses the XML and required fields such as ContingentName are
                        // checked lazily, so a manifest without them still reaches Ready.
                        result = ContingentManifestReader.Load(stream);
                    }
                }
                catch (Exception ex) {
                    errors.Add(new ApplicationException(
                        "W5248-20: CUBE contingent " + 
                        ContingentName.Quote() + 
                        " manifest was not found at " + 
                        PreviewContingentLocation.Quote() + ".", ex));
                }
                if (result == null) {
                    throw new ManifestNotFoundException("E5248-21: contingent manifest unavailable.", errors);
                }
                QueueEvent(new RetrievalCompletedEvent(result));
            }
            catch (Exception ex) {
                QueueEvent(new ErrorEvent(ex));
            }
		}
        private async Task<Stream> RetreiveManifestFromPreviewServer() {
            var remoteuri = new Uri(PreviewContingentLocation);
            // The base ends in a slash, so resolving the relative name appends it: contingent
            // alpha maps to alpha.manifest.xml under the preview folder.
            remoteuri = new Uri(remoteuri, ContingentName + ".manifest.xml");
            try {
                using (var http = new HttpClient()) {
                    using (var remote = await http.GetStreamAsync(remoteuri)) {
                        // The body is copied into memory so that it stays readable after the
                        // response and the client are disposed, and rewinding to position 0 lets
                        // the loader read it from the start.
                        var xml = new MemoryStream();
                        await remote.CopyToAsync(xml);
                        xml.Position = 0;
                        return xml;
                    }
                }
            }
            catch (Exception ex) {
                // Any download failure, HTTP errors included, is rethrown as FileNotFoundException
                // naming the target URI.
                throw new FileNotFoundException("E5248-22: manifest not found at " + remoteuri.ToString().Quote() + ".", ex);
            }
        }
		
		#endregion

	}
}
