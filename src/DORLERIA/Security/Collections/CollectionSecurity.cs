/*
 * Finds, creates and republishes a collection's protection key through an event-driven state
 * machine. Acquiring searches the repository for publications whose anchor is the SHA-256 of the
 * collection URI, loads each one, and decrypts the entry named by the actor's user name with the
 * actor's certificate. Decoded keys are registered by identifier, and the one with the latest
 * publication time becomes active. If nothing is found and creation is allowed, a new key is made
 * and one cryptogram per participant is published. The state then returns to Searching so the new
 * key is read back like any other. Async continuations never change state themselves; they queue
 * events, and the handlers registered in the constructor move the state, while acquire and update
 * callers wait in queues until Ready, NotFound or Failed is entered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Replication;
using DORLERIA.Security.Data;
using DORLERIA.Streams;
using DORLERIA.Streams.IO.Contexts;
using DORLERIA.Validation;

using Common;
using Common.Stateful;

using Security.Context;

using Serialization.BER;

namespace DORLERIA.Security.Collections {

	/* Collection security is described by a collection of collection
	 * protection keys (CPK). Participants have a public/private key pair.
	 * The security specification comprises a CPK and membership. The CPK
	 * holds the collection protection symmetric key (CPS) and the public
	 * key encipherment algorithm. 
	 * 
	 * COLLECTION PROTECTION KEYS (CPK)
	 * 
	 * A participant may publish a new CPK. When a participant acquires the
	 * collection security it activates the most current CPK (latest PublicationTime).
	 * 
	 * CPK CRYPTOGRAMS
	 * 
	 * One cryptogram is issued by the CPK owner for each member. At some point the member may 
	 * acquire the collection security and this will involve de-cryptogramming the
	 * cryptogram to obtain the CPK.
	 */

	internal class CollectionSecurity : StatefulObject, ICollectionSecurity {

		/// <summary>
		/// Built from the resolver on first use; it supplies cryptogram files and access control
		/// when publishing, and takes the participant data from search results.
		/// </summary>
		private readonly Lazy<ParticipantCollection> _pcol;
		/// <summary>
		/// Acquire requests that arrive while Searching or Creating wait here; OnEnterState
		/// completes them when Ready, NotFound or Failed is entered.
		/// </summary>
		private readonly WaitableEventQueue<AcquireEvent> _acquirewaiters;
		/// <summary>
		/// Every decoded key, keyed by KeyIdentifier, is kept whether or not it is active; it is
		/// only touched under its own lock, both in CpkRegister and in GetProtectionKeys.
		/// </summary>
		private readonly Dictionary<string, CollectionProtectionKey> _cpkmap;
		private readonly WaitableEventQueue<UpdateEvent> _updatewaiters;
		/// <summary>
		/// Set by CpkRegister; when a search completes, a non-null value here sends the state to
		/// Ready with this result.
		/// </summary>
		private CollectionSecurityResult _activateresult;
		/// <summary>
		/// The active key, which is the registered key with the latest PublicationTime.
		/// </summary>
		private CollectionProtectionKey _cpk;

		/// <summary>
		/// Used as the anchor for both searching and publishing, so that a published key is found
		/// again by the next search.
		/// </summary>
		protected byte[] AnchorKey { get; }

		protected bool AllowCreate { get; private set; }

		public ICollectionProtectionKey CPK => _cpk;

		public string CollectionURI => Parameters.CollectionURI;

		public int ID { get; }

		protected X509Certificate2 Certificate {
			get {
				ISecurityContext security = Security;
				if (security == null) {
					return null;
				}
				return SecurityContextExtensions.GetX509Certificate2(security, false);
			}
		}

		protected CollectionSecurityParameters Parameters { get; }

		public ParticipantCollection Participants => _pcol.Value;

		public DateTime? PublicationTime => (State as Ready)?.Status?.Publication?.PublicationTime;

		public IRepositoryLocator Repository => Parameters.Repository;

		public ISecurityContext Security => Parameters.Actor;

		protected SecurityDataSerializer Serializer => new SecurityDataSerializer();

		/// <summary>
		/// Set on entering Creating, so a search that still finds nothing after the object's own
		/// publish goes to NotFound instead of creating again.
		/// </summary>
		protected bool WasCreateAttempted { get; private set; }

		public bool WasKeyCreated { get; private set; }

		/// <summary>
		/// The handlers registered here receive the queued events, and each one decides from the
		/// current State whether the event applies.
		/// </summary>
		public CollectionSecurity(CollectionSecurityParameters p) {

			Require(p.CollectionURI != null, "E4528-01: collection-uri required.");
			Require(p.Repository != null, "E4942-10: repository required.");

			Parameters = p ?? throw new ArgumentNullException(nameof(p));
			ID = ObjectIDFactory.Allocate();
			AnchorKey = StringExtensions.ToSHA256(CollectionURI);

			_cpkmap = new Dictionary<string, CollectionProtectionKey>();
			_pcol = new Lazy<ParticipantCollection>(() => new ParticipantCollection(Parameters.Resolver));
			_acquirewaiters = new WaitableEventQueue<AcquireEvent>();
			_updatewaiters = new WaitableEventQueue<UpdateEvent>();

			this.AddHandler<AcquireEvent>(ProcessAcquire);
			this.AddHandler<AllocateKeyEvent>(ProcessAllocateKey);
			this.AddHandler<SearchStartEvent>(ProcessSearchStart);
			this.AddHandler<SearchResultEvent>(ProcessSearchResult);
			this.AddHandler<SearchCompleteEvent>(ProcessSearchComplete);
			this.AddHandler<PublishStartEvent>(ProcessPublishStart);
			this.AddHandler<PublishCompleteEvent>(ProcessPublishComplete);
			this.AddHandler<UpdateEvent>(ProcessUpdate);
			this.AddHandler<ErrorEvent>(ProcessError);
		}

		public override string ToString() {
			return GetType().Name + "(" + ID.ToString() + ")";
		}

		protected override bool ShowEvents =>
			base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(DORLERIACollectionSecurityEventsTraceFlag));

		protected override bool ShowState => false;

		protected virtual bool Verbose =>
			ClassTrace.IsTraceEnabled(typeof(DORLERIACollectionSecurityTraceFlag));

		/// <summary>
		/// Thrown for broken internal invariants, as an ApplicationException, while Require throws
		/// ArgumentException for bad constructor input.
		/// </summary>
		protected void Check(bool condition, string message = null) {
			if (!condition) {
				throw new ApplicationException(message ?? "M4394-07: collection security check.");
			}
		}

		protected void Require(bool condition, string message) {
			if (!condition) {
				throw new ArgumentException(message);
			}
		}

		/// <summary>
		/// Each state entry queues the event for its next step rather than calling it directly, so
		/// the step runs after the state change has finished.
		/// </summary>
		protected override void OnEnterState(StateBase snew) {

			base.OnEnterState(snew);

			if (State is Searching) {
				this.QueueEvent(new SearchStartEvent());
				return;
			}

			if (State is Creating) {
				Check(_cpk == null);
				WasCreateAttempted = true;
				this.QueueEvent(new AllocateKeyEvent());
				return;
			}

			if (State is Ready ready) {
				Trace(Verbose, "M4501-04: collection " + StringExtensions.Quote(CollectionURI, QuoteFormat.SingleQuoteEscapeDuplicate) + " CPK " + _cpk.KeyIdentifier + " found.");
				CompleteWaiters(null, ready.Status);
				return;
			}

			if (State is Updating) {
				// An update republishes the existing key, so a key must already be active.
				Check(CPK != null, "E4396-07: collection protection key required.");
				this.QueueEvent(new PublishStartEvent());
				return;
			}

			if (State is NotFound) {
				CompleteWaiters(new FileNotFoundException("E4395-12: collection protection key was not found."), null);
				return;
			}

			if (State is Failed failed) {
				CompleteWaiters(failed.Error, null);
			}
		}

		/// <summary>
		/// Initial, NotFound and Failed restart the search with this request's AllowCreate.
		/// Searching and Creating park the request. Ready answers at once. Any other state, such as
		/// Updating, fails the request. A request that was not parked is completed here, carrying
		/// the error if there was one.
		/// </summary>
		private void ProcessAcquire(AcquireEvent e) {

			bool queued = false;
			Exception error = null;

			try {
				if (State is Initial || State is NotFound || State is Failed) {
					AllowCreate = e.AllowCreate;
					SetState(new Searching());
				}

				if (State is Searching || State is Creating) {
					queued = _acquirewaiters.Enqueue(e);
				} else if (State is Ready ready) {
					e.Result = ready.Status;
				} else {
					throw new InvalidOperationException("E4394-02: cannot acquire in state [" + State?.ToString() + "].");
				}
			} catch (Exception ex) {
				error = ex;
			}

			if (!queued) {
				e.Complete(error);
			}
		}

		/// <summary>
		/// Only valid in Creating; the new key is published right away, and the PublishComplete
		/// that follows sends the state back to Searching.
		/// </summary>
		private void ProcessAllocateKey(AllocateKeyEvent e) {

			if (State is Creating) {
				_cpk = CollectionProtectionKey.CreateNew();
				Trace(Verbose, "M4441-13: collection protection-key " + DigestFormatter.To20String(_cpk.KeyIdentifier) + " created.");
				WasKeyCreated = true;
				this.QueueEvent(new PublishStartEvent());
				return;
			}

			ReportUnhandledEvent(e);
		}

		/// <summary>
		/// Only valid in Ready. With participant changes pending, the state moves to Updating and
		/// the caller waits for the next Ready; otherwise the request completes at once without a
		/// Result.
		/// </summary>
		private void ProcessUpdate(UpdateEvent e) {

			bool queued = false;
			Exception error = null;

			try {
				if (State is Ready ready) {
					if (Participants.IsUpdatePending) {
						SetState(new Updating(ready));
						queued = _updatewaiters.Enqueue(e);
					} else {
						Trace(Verbose, "M4527-17: collection security is up-to-date.");
					}
				} else {
					throw new InvalidOperationException("E4396-06: cannot update in state [" + State?.ToString() + "].");
				}
			} catch (Exception ex) {
				error = ex;
			}

			if (!queued) {
				e.Complete(error);
			}
		}

		/// <summary>
		/// The search runs asynchronously; SearchCompleted turns its outcome into events. A failure
		/// while starting the search becomes an ErrorEvent, which leads to Failed.
		/// </summary>
		private void ProcessSearchStart(SearchStartEvent e) {

			try {
				new SearchTask(Repository, Security)
					.WithContentType("x-application/colsec-4394-10-01")
					.WithAnchor(AnchorKey)
					.Start()
					.ContinueWith(t => SearchCompleted(t, e));
			} catch (Exception ex) {
				this.QueueEvent(new ErrorEvent(ex));
			}
		}

		private void ProcessSearchResult(SearchResultEvent e) {

			// Results only count while Searching; any that arrive later are reported as unhandled.
			if (State is Searching) {
				CpkRegister(e.Result);
				return;
			}

			ReportUnhandledEvent(e);
		}

		private void ProcessSearchComplete(SearchCompleteEvent e) {

			// The order of checks matters. An activated key wins over a search error, so a search
			// in which some manifests failed but one key decoded still ends in Ready. Creation is
			// tried at most once per object.
			if (State is Searching) {
				if (_activateresult != null) {
					SetState(new Ready(_activateresult));
					return;
				}

				if (e.Error != null) {
					SetState(new Failed(e.Error));
					return;
				}

				if (AllowCreate && !WasCreateAttempted) {
					SetState(new Creating());
					return;
				}

				SetState(new NotFound());
				return;
			}

			ReportUnhandledEvent(e);
		}

		private void ProcessPublishStart(PublishStartEvent e) {

			try {
				// The publisher adds itself, so its own user name gets a cryptogram and the next
				// search can decode the key.
				Participants.Add(Security);
				// Non-null only when Updating; PublishWork uses it to detach the publications that
				// the new one supersedes.
				PublicationSearchResult previous = (State as Updating)?.Previous?.Status.SearchResult;
				PublishWork(previous).ContinueWith(PublishCompleted);
			} catch (Exception ex) {
				this.QueueEvent(new ErrorEvent(ex));
			}
		}

		private void ProcessPublishComplete(PublishCompleteEvent e) {

			// After publishing, the state goes back to Searching so the freshly published key goes
			// through the same decode and register path.
			if (State is Creating || State is Updating) {
				SetState(new Searching());
				return;
			}

			ReportUnhandledEvent(e);
		}

		private void ProcessError(ErrorEvent e) {

			// An error that arrives while already Failed changes nothing; otherwise entering
			// Failed completes every waiter with the pruned error.
			if (State is Failed) {
				ReportUnhandledEvent(e);
				return;
			}

			SetState(new Failed(ExceptionExtensions.PruneToSignificant(e.Error)));
		}

		public Task<CollectionSecurityStatus> AcquireProtectionKey(bool allowcreate) {
			return this.QueueEvent(new AcquireEvent(allowcreate)).Task;
		}

		/// <summary>
		/// Returns every registered key, not only the active one, after an acquisition that never
		/// creates a key.
		/// </summary>
		public async Task<CollectionProtectionKeySet> GetProtectionKeys() {

			await AcquireProtectionKey(false);

			CollectionProtectionKeySet keys = new CollectionProtectionKeySet();

			lock (_cpkmap) {
				keys.CPKs = _cpkmap.Values.OfType<ICollectionProtectionKey>().ToList();
			}

			return keys;
		}

		public Task<CollectionSecurityStatus> Update() {
			return this.QueueEvent(new UpdateEvent()).Task;
		}

		private CollectionProtectionKey DecodeProtectedCryptogram(Change item) {
			return CPK_4536.Decode(ReadFileContent(item), Certificate);
		}

		/// <summary>
		/// Encrypts the active key to the participant's certificate and stores it as a file named
		/// by the participant's user name. This is the name TryLoadProtectionKey later looks up.
		/// </summary>
		private Change GenerateParticipantCryptogram(ISecurityContext participant) {

			X509Certificate2 certificate = SecurityContextExtensions.GetX509Certificate2(participant, false);

			if (certificate == null) {
				throw new NotSupportedException("E4394-08: security argument [" + participant?.ToString() + "] was not supported.");
			}

			byte[] cms = CPK_4536.Encode(_cpk, certificate);

			Trace(Verbose, "M4394-09: collection security CMS:", BERExtensions.ToPrettyString(BERNode.Parse(cms)));

			MemoryStream stream = new MemoryStream(cms);

			return ChangeSetFactory.File(participant.UserName, new AdHocStreamContent(stream, true), default(DateTime?), default(DateTime?));
		}

		/// <summary>
		/// Runs on the task continuation. A faulted search is rethrown so that it shares the catch,
		/// which turns every failure into an ErrorEvent.
		/// </summary>
		private void SearchCompleted(Task<PublicationSearchResult> task, SearchStartEvent trigger) {

			try {
				Exception error = task.Exception;
				if (error != null) {
					throw ExceptionExtensions.PreserveStackTrace(error);
				}

				SearchResultExtract(trigger, task.Result);
			} catch (Exception ex) {
				ex = ExceptionExtensions.PruneToSignificant(ex);
				Warning(Verbose, "W4942-09: collection security search failed: " + ex.Message, ex);
				this.QueueEvent(new ErrorEvent(ex));
			}
		}

		/// <summary>
		/// Each manifest is tried on its own. One that throws records the first error and is
		/// skipped, and one without an entry for this user yields null. Example: with three
		/// manifests where the first throws, the second has no entry and the third decodes, one
		/// SearchResultEvent is queued. The SearchCompleteEvent then carries the first error, yet
		/// the state still becomes Ready because a key was activated.
		/// </summary>
		private void SearchResultExtract(SearchStartEvent trigger, PublicationSearchResult argument) {

			int found = 0;
			Exception error = null;

			try {
				Trace(Verbose,
					"M4394-03: collection " + DigestFormatter.To7String(AnchorKey) + " CPK search returned " + argument.Manifests.Count().ToString() + " attachment(s):",
					ObjectDebugFormatter.ToDebugString(argument.Publications),
					ObjectDebugFormatter.ToDebugString(argument.Manifests));

				foreach (PublicationManifestHeader manifest in argument.Manifests) {

					// The whole search result goes into each result, so Ready can later supply it
					// to Updating for detaching.
					CollectionSecurityResult result = new CollectionSecurityResult {
						SearchResult = argument
					};

					ChangeSet cset = null;
					CollectionProtectionKey cpk = null;
					try {
						cpk = TryLoadProtectionKey(manifest, out cset);
					} catch (Exception ex) {
						error = error ?? ex;
						continue;
					}

					if (cpk != null) {
						Trace(Verbose,
							"M4395-10: collection protection-key " + DigestFormatter.To20String(cpk.KeyIdentifier) + " was found.",
							ChangeExtensions.ToDebugString(cset),
							ObjectDebugFormatter.ToDebugString(new {
								UserName = Security?.UserName,
								Location = Repository?.Location,
								CollectionURI,
								cpk.KeyIdentifier
							}));

						result.ChangeSet = cset;
						result.IsAvailable = true;
						result.Publication = manifest;
						result.CPK = cpk;
						result.PCInfos = ExtractPCInfos(cset).ToList();

						this.QueueEvent(new SearchResultEvent(result));
						found++;
					}
				}

				if (found == 0) {
					Warning(Verbose,
						"M4395-11: collection protection-key was NOT found in " + argument.Manifests.Count().ToString() + " manifest(s):",
						ObjectDebugFormatter.ToDebugString(new {
							UserName = Security?.UserName,
							Location = Repository?.Location,
							CollectionURI
						}));
				}
			} catch (Exception ex) {
				Warning(true, "E4396-05: collection protection search result processing error:", ex);
				error = ex;
			}

			// Queued after all the result events, whether or not processing failed.
			this.QueueEvent(new SearchCompleteEvent(trigger, error));
		}

		/// <summary>
		/// Looks two levels deep. Containers need a valid common name, and the files inside need
		/// names that Base32-decode to exactly 20 bytes. The user name becomes "container/file",
		/// and the key identifier is the decoded bytes encoded to Base32 again.
		/// </summary>
		private IEnumerable<ParticipantCryptogramInfo> ExtractPCInfos(ChangeSet cset) {

			List<ParticipantCryptogramInfo> infos = new List<ParticipantCryptogramInfo>();

			foreach (Change container in cset.Elements) {
				if (UserNameValidator.IsValidCommonName(container.Name)) {
					foreach (Change cryptogram in container.Elements) {
						if (cryptogram.Kind == Template.@file && Base32Encoding.TryGetBytes(cryptogram.Name, out byte[] keyid) && keyid.Length == 20) {
							infos.Add(new ParticipantCryptogramInfo {
								UserName = container.Name + "/" + cryptogram.Name,
								KeyIdentifier = ByteArrayExtensions.ToBase32(keyid),
								Container = container,
								Cryptogram = cryptogram
							});
						}
					}
				}
			}

			return infos;
		}

		/// <summary>
		/// Returns null when the publication has no entry for the actor's user name. On success the
		/// manifest's PublicationTime is stamped on the key so that CpkRegister can order keys. Any
		/// failure is logged and rethrown to the caller, which records it.
		/// </summary>
		private CollectionProtectionKey TryLoadProtectionKey(PublicationManifestHeader mpub, out ChangeSet cset) {

			CollectionProtectionKey cpk = null;
			cset = null;

			try {
				using (RepositoryReadContext context = new RepositoryReadContext(null, null).WithRepository(Repository)) {

					cset = PublicationLoader.LoadPublicationChangeSet(mpub, Repository);

					string username = Security.UserName;

					Trace(Verbose,
						"M4395-13: collection security search key " + StringExtensions.Quote(username, QuoteFormat.SingleQuoteEscapeDuplicate) + " from " + mpub.PublicationTime.ToString("O") + ":",
						ChangeExtensions.ToDebugString(cset));

					Change item = ChangeExtensions.ExtractChange(cset, Security.UserName);

					if (item != null) {
						cpk = DecodeProtectedCryptogram(item);
						cpk.PublicationTime = mpub.PublicationTime;
					}
				}
			} catch (Exception ex) {
				Warning(true, "W4395-08: collection security publication retrieval error.", ex);
				throw;
			}

			return cpk;
		}

		/// <summary>
		/// Creates one cryptogram file per participant, each produced by
		/// GenerateParticipantCryptogram.
		/// </summary>
		private async Task<ChangeSet> GenerateChangeSet() {

			ChangeSet result = ChangeSetFactory.CreateChangeSet();

			List<Change> files = await Participants.GetCryptogramFiles(GenerateParticipantCryptogram);

			result = ChangeExtensions.WithElements<ChangeSet>(result, files);

			Trace(Verbose, "M4394-06: @GenerateChangeSet:", ChangeExtensions.ToDebugString(result));

			return result;
		}

		/// <summary>
		/// Publishes with the same content type and anchor that the search uses, then detaches the
		/// earlier publications that the new result supersedes relative to psr. The trace says
		/// "created" when none were detached.
		/// </summary>
		private async Task<PublicationResult> PublishWork(PublicationSearchResult psr) {

			ChangeSet cset = await GenerateChangeSet();

			PublicationResult result =
				await new PublishTask(cset, Repository, Security, "x-application/colsec-4394-10-01")
					.WithAccessControl(Participants.GetAccessControl())
					.WithAnchor(AnchorKey)
					.Start();

			IEnumerable<PublicationResult> todetach = PublicationOperations.GetSuperseeded(psr, result);

			if (todetach.Any()) {
				await new DetachTask(Security).WithPublications(todetach).Start();
			}

			Trace(Verbose,
				"M4525-27: collection security " + (todetach.Any() ? "updated " + todetach.Count().ToString() + " record(s)" : "created") + ".",
				ChangeExtensions.ToDebugString(cset));

			return result;
		}

		/// <summary>
		/// A faulted publish becomes an ErrorEvent; otherwise the result goes on to
		/// ProcessPublishComplete.
		/// </summary>
		private void PublishCompleted(Task<PublicationResult> task) {

			if (task.Exception == null) {
				this.QueueEvent(new PublishCompleteEvent(task.Result));
				return;
			}

			this.QueueEvent(new ErrorEvent(task.Exception));
		}

		/// <summary>
		/// Example: key A at time 10 is activated, then key B at time 20 replaces it. Key C at time
		/// 5 is registered only, and the result stays B's. If B shows up again from a manifest at
		/// time 30, that newer result becomes the activation result.
		/// </summary>
		private void CpkRegister(CollectionSecurityResult result) {

			CollectionProtectionKey cpk = result.CPK;
			string keyid = cpk.KeyIdentifier;

			lock (_cpkmap) {
				// Keys are deduplicated by KeyIdentifier, so a key found in several publications
				// is registered only once; a newer publication of the active key becomes the
				// activation result.
				if (!_cpkmap.TryGetValue(keyid, out CollectionProtectionKey existing)) {
					_cpkmap.Add(keyid, cpk);

					if (_cpk == null || _cpk.PublicationTime < cpk.PublicationTime) {
						_cpk = cpk;
						_activateresult = result;
						Trace(Verbose, "M4707-17: CPK (" + DigestFormatter.To20String(keyid) + ") activated.");
					} else {
						// Keeps an earlier result, but makes sure some result exists once any key
						// has been registered.
						_activateresult = _activateresult ?? result;
						Trace(Verbose, "M4707-16: CPK (" + DigestFormatter.To20String(keyid) + ") registered.");
					}
				} else if (existing == _cpk && (_activateresult == null || _activateresult.Publication.PublicationTime < result.Publication.PublicationTime)) {
					_activateresult = result;
				}
			}

			// Participant data is applied from every result, including those whose key is not
			// active.
			Participants.ApplySearchResult(result.PCInfos);
		}

		/// <summary>
		/// Both queues are completed with the same error and status, so acquire and update callers
		/// see one outcome.
		/// </summary>
		private void CompleteWaiters(Exception error = null, CollectionSecurityStatus status = null) {
			_acquirewaiters.Complete(error, e => e.Result = status);
			_updatewaiters.Complete(error, e => e.Result = status);
		}

		/// <summary>
		/// Reads the whole cryptogram file into memory, because the CMS decode needs a byte array.
		/// </summary>
		private byte[] ReadFileContent(Change item) {

			using (Stream stream = DORLERIAStreamFactory.OpenFile(item, (IRepositoryBindingSource)null)) {
				using (MemoryStream buffer = new MemoryStream()) {
					stream.CopyTo(buffer);
					return buffer.ToArray();
				}
			}
		}

		private class Searching : StateBase {
		}

		private class Creating : StateBase {
		}

		/// <summary>
		/// Carries the activation result that acquire and update callers receive.
		/// </summary>
		private class Ready : StateBase {

			public CollectionSecurityResult Status { get; }

			public Ready(CollectionSecurityResult result) {
				Status = result;
			}
		}

		/// <summary>
		/// Keeps the Ready it came from, so that publishing knows which earlier search result to
		/// supersede.
		/// </summary>
		private class Updating : StateBase {

			public Ready Previous { get; }

			public Updating(Ready previous) {
				Previous = previous;
			}
		}

		private class NotFound : StateBase {
		}

		private class Failed : StateBase {

			public Exception Error { get; }

			public Failed(Exception error) {
				Error = error;
			}
		}

		/// <summary>
		/// The caller awaits this event's Task, which completes either at once or when the state
		/// machine settles.
		/// </summary>
		private class AcquireEvent : WaitableEventTask<CollectionSecurityStatus> {

			public bool AllowCreate { get; }

			public AcquireEvent(bool allowcreate) {
				AllowCreate = allowcreate;
			}

			public override string ToString() {
				return GetType().Name;
			}
		}

		private class UpdateEvent : WaitableEventTask<CollectionSecurityStatus> {

			public override string ToString() {
				return GetType().Name;
			}
		}

		private class SearchStartEvent : EventBase {
		}

		private class SearchResultEvent : EventBase {

			public CollectionSecurityResult Result { get; }

			public SearchResultEvent(CollectionSecurityResult result) {
				Result = result;
			}
		}

		/// <summary>
		/// Error holds the first per-manifest failure, or a failure in processing the search
		/// result, and is null otherwise.
		/// </summary>
		private class SearchCompleteEvent : EventBase {

			public Exception Error { get; }

			public SearchStartEvent Trigger { get; }

			public SearchCompleteEvent(SearchStartEvent trigger, Exception error) {
				Error = error;
				Trigger = trigger;
			}
		}

		private class AllocateKeyEvent : EventBase {
		}

		private class PublishStartEvent : EventBase {
		}

		private class PublishCompleteEvent : EventBase {

			public PublicationResult Result { get; }

			public PublishCompleteEvent(PublicationResult result) {
				Result = result;
			}
		}

		private class ErrorEvent : EventBase {

			public Exception Error { get; }

			public ErrorEvent(Exception error) {
				Error = error;
			}
		}

		/// <summary>
		/// Adds the loaded change set and the participant cryptogram entries to the status returned
		/// to callers.
		/// </summary>
		private class CollectionSecurityResult : CollectionSecurityStatus {
			public ChangeSet ChangeSet;
			public List<ParticipantCryptogramInfo> PCInfos;
		}
	}
}
