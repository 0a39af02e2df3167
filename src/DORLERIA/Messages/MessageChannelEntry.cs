/*
 * Runs one message channel as a state machine. It registers for anchor notifications on its first
 * repository, then searches its repositories for message publications after LastAttachment and
 * hands each batch to the parent spooler. Readers enqueue WaitableEvents that wait during Setup or
 * Fetching and go back to the parent's queue once a search ends. Failure or disposal completes
 * them with an error instead. The background work reports back only by queuing events, so every
 * state change happens inside a handler. The anchor key is the SHA-256 of the channel URI,
 * computed on first use.
 */
namespace DORLERIA.Messages {

	using System;
	using System.Data;
	using System.Linq;
	using System.Data.Common;
	using System.Threading.Tasks;
	using Common;
	using DORLERIA.Repositories;
	using Common.Collections;
	using DORLERIA.Publications;
	using DORLERIA.Publications.Data;
	using Common.Stateful;
	using DORLERIA.Notifications;
	using DORLERIA.Exceptions;
	using DORLERIA.Diagnostics;
	using global::Security.Context;

	internal class MessageChannelEntry : StatefulObject {
		/// <summary>
		/// Read requests held until the running search finishes; they are then requeued to the
		/// parent or completed with an error.
		/// </summary>
		private readonly WaitableEventQueue<Common.WaitableEvent> _waiters;
		/// <summary>
		/// DisposeEvents that complete only when the machine reaches Final.
		/// </summary>
		private readonly WaitableEventQueue<Common.WaitableEvent> _disposewaiters;
		private readonly Lazy<string> _channeluri;
		/// <summary>
		/// Ordered and free of duplicates; the first entry supplies the notification service in
		/// SetupWork.
		/// </summary>
		private readonly OrderedSet<IRepositoryLocator> _repositories;
		private readonly Lazy<byte[]> _anchorkey;

		public byte[] AnchorKey { get => _anchorkey.Value; }
		private IRepositoryAccessContext RAC { get; }
		public ISecurityContext Security { get => Parameters.Security; }
		public string QueueIdentifier { get => Parameters.QueueIdentifier; }
		/// <summary>
		/// If the last fetch completed at time t, reads are only accepted after t plus 5 seconds;
		/// before that EnqueueRead refuses them.
		/// </summary>
		private bool ShouldFetch { get => LastFetchCompleted.AddSeconds(5) < DateTime.UtcNow; }
		public DateTime LastFetchCompleted { get; private set; }
		public DateTime LastAttachment { get; private set; }

		private INotificationService Notifications { get; set; }

		public ChannelParameters Parameters { get; }

		private IMessageSpoolerToEntry Parent { get; }
		private string URI { get => _channeluri.Value; }

		private bool Verbose { get => ClassTrace.IsTraceEnabled(typeof(MessageSpoolerVerboseTraceFlag)); }
		private bool ShowSearch { get => ClassTrace.IsTraceEnabled(typeof(MessageChannelSearchTraceFlag)); }

		/// <summary>
		/// Only p is checked for null. URI and AnchorKey are lazy, so PublicationOperations and
		/// hashing run on first use, not here.
		/// </summary>
		public MessageChannelEntry(IMessageSpoolerToEntry parent, ChannelParameters p) {
			Parent = parent;
			Parameters = p ?? throw new ArgumentNullException(nameof(p));
			RAC = new SimpleRepositoryAccessContext(Security);

			_anchorkey = new Lazy<byte[]>(ValidateAnchorKey);
			_channeluri = new Lazy<string>(ValidateChannelURI);
			_waiters = new WaitableEventQueue<Common.WaitableEvent>();
			_disposewaiters = new WaitableEventQueue<Common.WaitableEvent>();
			_repositories = new OrderedSet<IRepositoryLocator>();
			_repositories.AddRange(p.Repositories);

			AddHandler<EnqueueWaiterEvent>(ProcessEnqueueWaiter);
			AddHandler<SearchCompleteEvent>(ProcessSearchComplete);
			AddHandler<SetupCompleteEvent>(ProcessSetupComplete);
			AddHandler<ErrorEvent>(ProcessError);
			AddHandler<DisposeEvent>(ProcessDispose);
			AddHandler<DisposeCompleteEvent>(ProcessDisposeComplete);
			AddHandler<AnchorNotificationEvent>(ProcessAnchorNotification);
		}

		public override string ToString() => "Channel(" + AnchorKey.To7String() + ")";
		private string ValidateChannelURI() => PublicationOperations.GetChannelURI(Parameters);
		private byte[] ValidateAnchorKey() => URI.ToSHA256();

		/// <summary>
		/// The set ignores a repository that is already present; returning this allows call
		/// chaining.
		/// </summary>
		public MessageChannelEntry? WithRepository(IRepositoryLocator repository) {
			_repositories.Add(repository);
			return this;
		}

		public MessageChannelEntry? WithBinding(MessageChannelBinding binding) {
			// Keeps the later of the two times, so attaching an older binding never moves
			// LastAttachment backwards.
			LastAttachment = LastAttachment < binding.LastAttachment ? binding.LastAttachment : LastAttachment;
			return this;
		}

		#region Disposal

		/// <summary>
		/// Queues a DisposeEvent and discards its task, so the caller does not wait for cleanup;
		/// DisposeAsync returns that task instead.
		/// </summary>
		protected override void Dispose(bool disposing) {
			QueueEvent(new DisposeEvent()); //returns task, discarded
		}
		public Task DisposeAsync() {
			return QueueEvent(new DisposeEvent()).Task;
		}

		#endregion
		#region State Machine

		/// <summary>
		/// Entering Setup or Fetching starts the background work. Entering Failed or Disposing
		/// fails every pending reader. Entering Final releases the dispose waiters before base
		/// disposal.
		/// </summary>
		protected override void OnEnterState(StateBase snew) {
			base.OnEnterState(snew);
			if (snew is Setup) {
				SetupWork();
			} else if (snew is Fetching) {
				SearchWork();
			}
			else if(snew is Failed failure) {
				_waiters.Complete(failure.Error);
			}
			else if (snew is Disposing) {
				_waiters.Complete(new ObjectDisposedException(nameof(MessageChannelEntry)));
				CleanupWork();
			}
			else if (snew is Final) {
				_disposewaiters.Complete();
				base.Dispose(true);
			}
		}

		#region Transition Handlers

		/// <summary>
		/// From Initial the event first moves the machine to Setup and then falls into the Setup
		/// branch, which queues the reader. From Idle it queues the reader and starts a fetch. Any
		/// other state throws, the exception is caught, and the reader is completed with it. A
		/// reader the queue declines is completed with a null error.
		/// </summary>
		private void ProcessEnqueueWaiter(EnqueueWaiterEvent e) {
			Boolean queued = false;
			Exception? error = null;
			try {
				if (State is Initial) SetState(new Setup());
				if (State is Idle) {
					queued = _waiters.Enqueue(e.EventToQueue);
					SetState(new Fetching());
				}
				else if (State is Setup || State is Fetching) {
					queued = _waiters.Enqueue(e.EventToQueue);
				}
				else {
					throw new InvalidOperationException($"E4619-04: cannot read in state [{State}].");
				}
			}
			catch (Exception ex) {
				error = ex;
			}
			if (queued == false) {
				e.EventToQueue.Complete(error);
			}
		}
		/// <summary>
		/// Waiters are handed back to the parent's event queue so they retry through it; the
		/// channel itself returns to Idle.
		/// </summary>
		private void ProcessSearchComplete(SearchCompleteEvent e) {
			if (State is Fetching) {
				_waiters.Requeue(Parent.QueueEvent);
				SetState(new Idle());
			}
			else ReportUnhandledEvent(e);
		}
		private void ProcessSetupComplete(SetupCompleteEvent e) {
			if (State is Setup) {
				//notification registration complete should
				//enter fetching if there are waiters; otherwise
				//it can go idle because no one is waiting
				if (0 < _waiters.Count) SetState(new Fetching());
				else SetState(new Idle());
			}
			else ReportUnhandledEvent(e);
		}

		/// <summary>
		/// A second dispose during Disposing just waits with the first. From any other state,
		/// Initial included, the machine moves to Disposing.
		/// </summary>
		private void ProcessDispose(DisposeEvent e) {
			if (State is Final) {
				e.Complete(null);
			}
			else if (State is Disposing) {
				_disposewaiters.Enqueue(e);
			}
			else {
				_disposewaiters.Enqueue(e);
				SetState(new Disposing());
			}
		}
		private void ProcessDisposeComplete(DisposeCompleteEvent e) {
			if (State is Disposing) {
				SetState(new Final());
			}
			else ReportUnhandledEvent(e);
		}
		/// <summary>
		/// Notifications start a fetch only from Idle; in every other state they are dropped.
		/// </summary>
		private void ProcessAnchorNotification(AnchorNotificationEvent e) {
			if (State is Idle) SetState(new Fetching());
		}
		/// <summary>
		/// Errors outside Fetching or Setup are ignored, so a late failure cannot leave the
		/// Disposing or Final states.
		/// </summary>
		private void ProcessError(ErrorEvent e) {
			if (State is Fetching || State is Setup) SetState(new Failed(e.Error));
		}

		#endregion
		#region Machine States

		private sealed class Setup : StateBase {
			public Setup() {
			}
		}
		private sealed class Idle : StateBase {
		}

		private sealed class Fetching : StateBase {
		}
		private sealed class Failed : StateBase {
			public Exception Error { get; }
			public Failed(Exception error) => Error = error;
		}
		private sealed class Disposing : StateBase {
		}

		#endregion
		#region Transition Events

		private sealed class EnqueueWaiterEvent : EventBase {
			public Common.WaitableEvent EventToQueue { get; }
			public EnqueueWaiterEvent(Common.WaitableEvent e) => EventToQueue = e;
		}
		private sealed class SearchCompleteEvent : EventBase {
			public PublicationSearchResult Result { get; }
			public SearchCompleteEvent(PublicationSearchResult result) => Result = result;
		}
		private sealed class AnchorNotificationEvent : EventBase {
			public AnchorNotificationEvent() {
			}
		}
		private sealed class SetupCompleteEvent : EventBase {
			public SetupCompleteEvent() {
			}
		}
		/// <summary>
		/// Waitable, so DisposeAsync can hand out a task that completes when disposal finishes.
		/// </summary>
		private sealed class DisposeEvent : WaitableEventTaskBase<int> {
			public DisposeEvent() {
			}
		}
		private sealed class DisposeCompleteEvent : EventBase {
			public DisposeCompleteEvent() {
			}
		}
		private sealed class ErrorEvent : EventBase {
			public Exception Error { get; }
			public ErrorEvent(Exception error) => Error = error;
		}

		#endregion
		#endregion
		#region Operations

		/// <summary>
		/// Returns false without queuing when a fetch completed within the last 5 seconds; the
		/// caller then has to deal with the request itself.
		/// </summary>
		public bool EnqueueRead(Common.WaitableEvent e) {
			var should_fetch = ShouldFetch;
			if (should_fetch) QueueEvent(new EnqueueWaiterEvent(e));
			return should_fetch;
		}

		/// <summary>
		/// Stores repository locations rather than locators; the binding overload of
		/// ChannelManager.GetChannelParameters turns them back through RepositoryManager.Lookup.
		/// </summary>
		public MessageChannelBinding GetBinding() {
			var result = new MessageChannelBinding {
				AnchorKey = AnchorKey,
				OwnerName = Security.UserName,
				AnchorKind = Parameters.AnchorKind,
				QueueIdentifier = QueueIdentifier,
				Repositories = _repositories.Select(r => r.Location).ToList(),
				LastAttachment = LastAttachment
			};
			return result;
		}

		/// <summary>
		/// Runs on the notification service's call; it only queues an event, so the state changes
		/// on the machine's own path.
		/// </summary>
		private void OnAnchorNotify(object sender, NotificationEventArgs e) {
			QueueEvent(new AnchorNotificationEvent());
		}

		//*********************************************************
		#region Setup Task

		private async void SetupWork() {
			// Any failure, including an empty repository set making First throw, becomes an
			// ErrorEvent, which leads to Failed. A notification service already obtained is
			// reused.
			Trace(Verbose, $"M4620-16: channel {URI.Quote()} setup ...");
			try {
				var repository = _repositories.First();
				this.Notifications = Notifications ?? await repository.GetProperty<INotificationService>(Security);;
				await Notifications.RegisterListener(AnchorKey, OnAnchorNotify);
				QueueEvent(new SetupCompleteEvent());
			}
			catch (Exception e) {
				QueueEvent(new ErrorEvent(e));
			}
		}
		#endregion
		#region Search Task

		/// <summary>
		/// The search repeats until a batch comes back empty. After each non-empty batch is
		/// applied, the last record's time becomes the new lower bound. For example, a batch of 3
		/// records whose last is at time T makes the next search start after T.
		/// </summary>
		private async void SearchWork() {
			var lastattachment = LastAttachment;
			Int32 totaltransferred = 0;
			PublicationRecord[]? records;
			try {
				PublicationSearchResult? result;
				while (true) {
					Trace(ShowSearch, $"M4620-05: search {AnchorKey.To20String()} after {LastAttachment:O}  ...");
					result = await new SearchTask(RAC)
						.WithAnchor(AnchorKey)
						.WithDirection(true)
						.WithTimeParameters(LastAttachment)
						.WithRepositories(_repositories)
						.WithContentType("x-application/message-4530-05")
						.Start();
					records = result.Publications;
					if (records.Length == 0) break;
					Trace(ShowSearch, $"M4620-05: transfer {records.Length} publication(s) to spooler ...");
					await Parent.ApplySearchResult(this, result);
					// If the last record is null, LastAttachment keeps its old value.
					LastAttachment = records.LastOrDefault()?.PublicationTime ?? LastAttachment;
					totaltransferred += records.Length;
				}
				Trace(ShowSearch, $"M4620-05: search fetched {totaltransferred} record(s).");
				// The parent is told about a change only when LastAttachment moved forward during
				// this run.
				if (lastattachment < LastAttachment) Parent.SetModified(this);
				// The result passed on is the final, empty batch.
				QueueEvent(new SearchCompleteEvent(result));
			}
			catch (Exception e) {
				QueueEvent(new ErrorEvent(e));
			}
		}
		#endregion
		#region Cleanup

		/// <summary>
		/// An unregister failure is only logged, and DisposeCompleteEvent is queued either way, so
		/// the machine still reaches Final.
		/// </summary>
		private void CleanupWork() {
			try {
				if (Notifications != null) Notifications.UnRegisterListener(AnchorKey, OnAnchorNotify);
			}
			catch (Exception e) {
				Warning(true, $"W4620-17: cleanup error: {e.Message}", e);
			}
			QueueEvent(new DisposeCompleteEvent());
		}
		#endregion

		#endregion
	}
}
