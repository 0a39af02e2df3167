/*
 * Replicates one collection against one repository as an event-driven state machine: the public
 * methods only queue events, and the handlers registered in the constructor move the object
 * through Setup, Ready, Working, Failed, UnBinding, Closed and Final. Actions (setup, bind, push,
 * pull, unbind) run one at a time; one arriving during Setup or Working waits in a pending queue
 * and is started from Ready through a ScheduleEvent. Each worker runs asynchronously and reports
 * back by queueing a CompleteEvent, which chooses the next state and completes the triggering
 * action. Repository notifications collapse into one pending flag that becomes a pull once Ready.
 * Close and dispose force a final push and wait in their own queues until Closed or Final.
 */
using DORLERIA.Replication.IO;
using DORLERIA.Configuration;
using DORLERIA.Database;
using DORLERIA.Diagnostics;
using DORLERIA.Exceptions;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Notifications;
using DORLERIA.Publications;
using DORLERIA.Replication.Abstract;
using DORLERIA.Replication.Data;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Streams;
using DORLERIA.Streams.Data;
using Common;
using Common.Data;
using Common.Statistics;
using Common.Stateful;
using Security.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Replication
{
	/// <summary>
	/// Replication tasks receive this object as their IReplicatorContext, through which they
	/// register and look up collection protection keys.
	/// </summary>
	public class DORLERIACollectionReplicator : StatefulObject, IReplicator, IReplicatorContext
	{
		#region object construction

		/// <summary>
		/// SHA-256 of the collection URI, computed on first read and reused for traces and for
		/// registering and removing the notification listener.
		/// </summary>
		readonly Lazy<byte[]> _collectionkey;
		/// <summary>
		/// Actions received while Setup or Working; one is dequeued per ScheduleEvent, and the rest
		/// are completed with an error on entering Failed or Final.
		/// </summary>
		readonly WaitableEventQueue<WaitableEvent> _pendingactions;
		/// <summary>
		/// Protection keys by key identifier; every access locks the dictionary itself, because
		/// tasks call in from other threads.
		/// </summary>
		readonly Dictionary<string, ICollectionProtectionKey> _pkmap;
		/// <summary>
		/// Close requests waiting for the closing push; a non-zero count is what marks a close as
		/// requested.
		/// </summary>
		readonly WaitableEventQueue<CloseEvent> _closewaiters;
		readonly WaitableEventQueue<DisposeEvent> _disposewaiters;
		IPublicationManifest _publicationmanifest;
		/// <summary>
		/// Key with the latest PublicationTime, recomputed on each registration and returned when a
		/// lookup gives no identifier.
		/// </summary>
		ICollectionProtectionKey _newestcpk;
		DateTime _lastrnotify;
		/// <summary>
		/// Set by the notification callback and cleared when a pull is queued, so a burst of
		/// notifications yields one pull.
		/// </summary>
		bool _notifypending;
		/// <summary>
		/// Only ever switched on, by a manifest that grants public read; a later manifest does not
		/// switch it off.
		/// </summary>
		bool _ispublic;

		public bool AllowCreate { get;  set; }
		/// <summary>
		/// Assigned only when setup succeeds; push checks its IsWritable, so pushing before a
		/// successful setup is refused.
		/// </summary>
		ReplicationBindResult BindResult { get;  set; }
		public string CollectionURI { get => IO.URI; }
		public byte[] CollectionKey { get => _collectionkey.Value; }
		internal int ID { get; }
		public INamespaceWithDatabase IO { get; private set; }
		public bool IsPublic { get => _ispublic; }
		protected IPublicationManifest Manifest { get => _publicationmanifest; }
		protected CollectionReplicationParameters Parameters { get; private set; }
		public CollectionPublisherStatus PublisherStatus { get; private set; }
		public IRepositoryLocator Repository { get => Parameters.Repository; }
		public ISecurityContext Security { get => Parameters.Security; }
		/// <summary>
		/// Returns a new serializer on every read.
		/// </summary>
		protected ReplicationDataSerializer Serializer { get => new ReplicationDataSerializer(); }
		public IServiceProvider WSBUS { get => Parameters.WSBUS; }
		public bool UseAggregation { get => Parameters.UseAggregation; }
		internal bool WasCloseRequested { get => 0 < _closewaiters.Count; }
		internal bool WasDisposeRequested { get => 0 < _disposewaiters.Count; }
		/// <summary>
		/// Set by the first dispose request and on entering Final; a setup that completes after it
		/// goes straight to Final.
		/// </summary>
		internal bool WasDisposed { get; private set; }
		/// <summary>
		/// Set when a push completes while a close is pending.
		/// </summary>
		internal bool WasFinalPushPerformed { get; private set; }

		public DORLERIACollectionReplicator(INamespaceWithDatabase io, CollectionReplicationParameters p)
		{
			ID = ObjectIDFactory.Allocate();
			IO = io ?? throw new ArgumentNullException(nameof(io));
			Parameters = p ?? throw new ArgumentNullException(nameof(p));
			_collectionkey = new Lazy<byte[]>(() => CollectionURI.ToSHA256());
			_pkmap = new Dictionary<string, ICollectionProtectionKey>();
			_pendingactions = new WaitableEventQueue<WaitableEvent>();
			_disposewaiters = new WaitableEventQueue<DisposeEvent>();
			_closewaiters = new WaitableEventQueue<CloseEvent>();
			
			// The five action events share ProcessAction and differ only in the result type of
			// their task.
			AddHandler((SetupEvent e) => ProcessAction<CollectionPublisherStatus>(e));
			AddHandler((PullEvent e) => ProcessAction<ReplicationResult>(e));
			AddHandler((PushEvent e) => ProcessAction<ReplicationResult>(e));
			AddHandler((BindEvent e) => ProcessAction<CollectionPublisherStatus>(e));
			AddHandler((UnBindEvent e) => ProcessAction<CollectionPublisherStatus>(e));
			AddHandler((CompleteEvent e) => ProcessComplete(e));
			AddHandler((ScheduleEvent e) => ProcessSchedule(e));
			AddHandler((ManifestEvent e) => ProcessManifest(e));
			AddHandler((NotifyEvent e) => ProcessNotify(e));
			AddHandler((CloseEvent e) => ProcessClose(e));
			AddHandler((DisposeEvent e) => ProcessDispose(e));
			AddHandler((DisposedEvent e) => ProcessDisposed(e));
		}

		#endregion
		#region object diagnosis

		readonly object _syncroot = new object();

		public override string ToString()
		{
			return $"DORLERIAReplicator({ID})";
		}

		protected virtual bool Verbose { get => ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicationVerboseTraceFlag)); }
		protected override bool ShowState { get => ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicatorStateTraceFlag)); }
		protected override bool ShowEvents { get => ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicatorEventsTraceFlag)); }
		protected virtual bool ShowManifest { get => ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicatorManifestTraceFlag)); }
		protected virtual bool ShowAggregation { get => ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicatorAggregationTraceFlag)); }
		protected virtual bool ShowActions { get => ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicatorActionTraceFlag)); }
		protected virtual bool ShowChangeSets { get => ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicatorChangeSetTraceFlag)); }
		protected virtual bool ShowWarnings { get => Verbose; }

		/// <summary>
		/// Throws ApplicationException, with a generic message when none is given.
		/// </summary>
		protected void Check(bool condition, string message = null)
		{
			if (!condition)
				throw new ApplicationException(message ?? "M4270-15: replicator check error.");
		}

		#endregion
		#region object state

		/// <summary>
		/// The base runs first; entering Setup or Working starts asynchronous work, whose only way
		/// back is a queued CompleteEvent.
		/// </summary>
		protected override void OnEnterState(StateBase snew)
		{
			base.OnEnterState(snew);

			if (snew is Setup)
			{
				SetupWork();
			}
			else if (snew is Ready)
			{
				OnEnterReady();
			}
			else if (snew is Working w)
			{
				ActionStart(w.Trigger);
			}
			else if (snew is Failed f)
			{
				OnEnterFailed(f);
			}
			else if (snew is UnBinding other)
			{
				UnBindWork(other.Trigger, false);
			}
			else if (snew is Closed)
			{
				// A close that a dispose also asked for goes on to Final at once.
				_closewaiters.Complete(null);
				if (WasDisposeRequested)
					SetState(new Final());
			}
			else if (snew is Final)
			{
				// Close waiters are released here too, because Final can be reached from Setup
				// without passing Closed.
				_closewaiters.Complete(null);
				OnEnterFinal();
			}
		}

		/// <summary>
		/// Order matters: a pending close comes first, so its waiting events are queued again and
		/// ProcessClose, now seeing Ready, starts the closing push; pending actions come next, and
		/// only an idle replicator turns a notification into a pull.
		/// </summary>
		void OnEnterReady()
		{
			if (WasCloseRequested)
				_closewaiters.Requeue(e => QueueEvent(e));
			else if (0 < _pendingactions.Count)
				QueueEvent(new ScheduleEvent());
			else 
				ApplyNotification();
		}

		/// <summary>
		/// The fallback exception only feeds the warning text; queued actions are completed with
		/// the state's own error.
		/// </summary>
		void OnEnterFailed(Failed failed)
		{
			var exception = failed.Error ?? new ApplicationException("E4805-02: unspecified error.");
			Warning(ShowWarnings, $"W4805-01: DORLERIA replicator {
				CollectionURI.Quote()} failed [{exception.GetType().Name}]:", failed.Error);
			_pendingactions.Complete(failed.Error);
		}

		/// <summary>
		/// Queued actions are failed with a termination error before dispose waiters are released,
		/// so no caller is left waiting.
		/// </summary>
		void OnEnterFinal()
		{
			WasDisposed = true;
			_pendingactions.Complete(new ApplicationException("E4372-10: DORLERIA replicator terminated."));
			_disposewaiters.Complete(null);
		}

		/// <summary>
		/// Ignored unless Ready, since another event may already have moved to Working; the next
		/// action is scheduled again on return to Ready.
		/// </summary>
		void ProcessSchedule(ScheduleEvent e)
		{
			if (State is Ready r && 0 < _pendingactions.Count)
				SetState(new Working(r, (IActionEvent)_pendingactions.Dequeue()));
		}

		/// <summary>
		/// On a fresh replicator the first action moves Initial to Setup, and because the state is
		/// then Setup the action is queued and runs after setup completes. When not accepted, the
		/// action is completed here with the caught exception, or with null if the queue declined
		/// it.
		/// </summary>
		void ProcessAction<R>(ActionEvent<R> e)
		{
			var success = false;
			Exception exception = null;

			try
			{
				if (State is Initial)
					SetState(new Setup());

				if (State is Ready r)
				{
					SetState(new Working(r, e));
					success = true;
				}
				else if (State is Setup || State is Working)
				{
					success = _pendingactions.Enqueue(e);
				}
				else if (State is Failed && e is UnBindEvent ub)
				{
					SetState(new UnBinding(ub));
					success = true;
				}
				else throw new InvalidOperationException($"E4805-03: cannot [{e}] in state [{State}].");
			}
			catch (Exception ex)
			{
				exception = ex;
			}

			if (!success)
				e.Complete(exception);
		}

		void ProcessComplete(CompleteEvent e)
		{
			var error = e.Error;

			// A dispose during setup skips Ready and goes to Final.
			if (State is Setup)
			{
				if (WasDisposed)
					SetState(new Final());
				else if (error == null)
					SetState(new Ready());
				else
					SetState(new Failed(State, error));
			}
			else
			if (State is Working w)
			{
				Trace(ShowActions, $"M4297-01: DORLERIA replication {w.Trigger.Action.ToString().ToUpper()} completes ...");

				if (WasCloseRequested && w.Trigger.Action == ActionCode.Push)
				{
					Trace(Verbose, "M5139-04: DORLERIA replicator PUSH completed closing procedure.");
					WasFinalPushPerformed = true;
				}

				// On error the Failed state keeps the intended next state as Previous.
				if (error == null)
					SetState(w.NextState);
				else
					SetState(new Failed(w.NextState, error));

				// The trigger is completed on a separate task and only after the state change, so
				// callers resume with the replicator already in its next state.
				Task.Factory.StartNew(() => w.Trigger.Complete(error));
			}
			else if (State is UnBinding)
			{
				// UnBinding always ends in Closed; the unbind error has already reached its
				// trigger in UnBindWork.
				SetState(new Closed());
			}
			else
				ReportUnhandledEvent(e);
		}

		void ProcessNotify(NotifyEvent e)
		{
			if (State is Ready)
				ApplyNotification();
			else if (!(State is Working))
				ReportUnhandledEvent(e);
		}

		void ProcessManifest(ManifestEvent e)
		{
			Trace(Verbose, "R4964-02: collection manifest changed:", e.Parameters.ToDebugString());

			_publicationmanifest = e.Parameters;

			// The comparison with true treats a missing manifest or access control as not public.
			if (Manifest?.AccessControl?.IsPermissionGranted("public", PublicationPermission.read) == true && !_ispublic)
			{
				Trace(true, LogSeverity.warning, $"M4964-13: collection PUBLIC access enabled.");
				_ispublic = true;
			}

			e.Complete(null);
		}

		/// <summary>
		/// Closed or Final completes at once; Ready starts the closing push and waits; Failed
		/// closes without a push and completes at once; Working waits, and OnEnterReady or Closed
		/// releases it later.
		/// </summary>
		void ProcessClose(CloseEvent e)
		{
			var accept = false;

			if (State is Closed || State is Final)
			{
				// nothing ...
			}
			else
			if (State is Ready)
			{
				InitiateClosing();
				accept = _closewaiters.Enqueue(e);
			}
			else
			if (State is Failed)
			{
				SetState(new Closed());
			}
			else
			if (State is Working)
			{
				accept = _closewaiters.Enqueue(e);
			}
			else
				ReportUnhandledEvent(e);

			if (!accept)
				e.Complete(null);
		}

		/// <summary>
		/// NextState is Closed, so the push's CompleteEvent lands in Closed, or in Failed with
		/// Closed as Previous. No caller waits on this PushEvent.
		/// </summary>
		void InitiateClosing()
		{
			// ensure PUSH completes at least once in Ready state before Closed
			SetState(new Working(new Closed(), new PushEvent()));
		}

		/// <summary>
		/// WasDisposed is set first, so a repeated dispose completes at once. In Setup the event is
		/// reported unhandled, but the set flag makes setup completion go to Final.
		/// </summary>
		void ProcessDispose(DisposeEvent e)
		{
			var accept = false;

			if (!WasDisposed)
			{
				WasDisposed = true;

				if (State is Ready)
				{
					InitiateClosing();
					accept = _disposewaiters.Enqueue(e);
				}
				else
				if (State is Working)
				{
					accept = _disposewaiters.Enqueue(e);
				}
				else
				if (State is Closed)
				{
					SetState(new Final());
				}
				else
					ReportUnhandledEvent(e);
			}

			if (!accept)
				e.Complete(null);
		}

		/// <summary>
		/// Base resources are released whatever the state is.
		/// </summary>
		void ProcessDisposed(DisposedEvent e)
		{
			if (State is Closed)
				SetState(new Final());
			else
				ReportUnhandledEvent(e);

			base.Dispose(true);
		}

		class Setup : StateBase
		{ }

		class Ready : StateBase
		{ }

		/// <summary>
		/// NextState is where the CompleteEvent leads: normally the Ready this state replaced,
		/// Closed for the closing push.
		/// </summary>
		class Working : StateBase
		{
			public StatefulObject.StateBase NextState { get; private set; }
			public IActionEvent Trigger { get; private set; }

			public Working(StateBase next, IActionEvent trigger)
			{
				Trigger = trigger;
				NextState = next;
			}
		}

		class UnBinding : StateBase
		{
			public UnBindEvent Trigger { get; private set; }
			public UnBinding(UnBindEvent e)
			{
				Trigger = e;
			}
		}

		class Failed : StateBase
		{
			public StateBase Previous { get; private set; }
			public Exception Error { get; }
			public Failed(StateBase previous, Exception error)
			{
				Previous = previous;
				Error = error;
			}
		}

		class Closed : StateBase
		{ }

		class Disposing : StateBase
		{ }

		#endregion
		#region object commands

		/// <summary>
		/// Read for trace text and to detect a push that completes during close.
		/// </summary>
		protected enum ActionCode
		{
			Status, Bind, Push, Pull, UnBind,
		}

		interface IActionEvent
		{
			ActionCode Action { get; }
			void Complete(Exception error);
		}

		/// <summary>
		/// Workers store the outcome in Result; Complete delivers it, or the error, to the waiting
		/// caller.
		/// </summary>
		abstract class ActionEvent<R> : WaitableEventTask<R>, IActionEvent
		{
			public ActionCode Action { get; }
			public ActionEvent(ActionCode code)
			{
				Action = code;
			}
			public override string ToString()
				=> GetType().Name;
		}

		class BindEvent : ActionEvent<CollectionPublisherStatus>
		{
			public BindEvent() : base(ActionCode.Status )
			{ }
		}

		class SetupEvent : ActionEvent<CollectionPublisherStatus>
		{
			public SetupEvent() : base(ActionCode.Status)
			{ }
		}

		class PullEvent : ActionEvent<ReplicationResult>
		{
			public PullEvent() : base(ActionCode.Pull)
			{ }
		}

		class PushEvent : ActionEvent<ReplicationResult>
		{
			public PushEvent() : base(ActionCode.Push)
			{ }
		}

		class UnBindEvent : ActionEvent<CollectionPublisherStatus>
		{
			public UnBindEvent() : base(ActionCode.UnBind)
			{ }
		}

		class NotifyEvent : EventBase
		{
			public NotifyEvent() : base()
			{ }
		}

		class CompleteEvent : EventBase
		{
			public Exception Error { get; private set; }
			public CompleteEvent(Exception error)
			{
				Error = error;
			}
			/// <summary>
			/// Appends the error type name, so event traces show failed completions.
			/// </summary>
			public override string ToString() => base.ToString() + (Error != null ? $" ({Error.GetType().Name})" : "");
		}

		class ManifestEvent : WaitableEventTaskBase<IPublicationManifest, int>
		{
			public ManifestEvent(IPublicationManifest parameters) : base(parameters)
			{ }
		}

		class ScheduleEvent : EventBase
		{
			public ScheduleEvent() : base()
			{ }
		}

		class CloseEvent : WaitableEventTaskBase<int>
		{
			public CloseEvent() : base()
			{ }
		}

		class DisposeEvent : WaitableEventTaskBase<int>
		{
			public DisposeEvent() : base()
			{ }
		}

		class DisposedEvent : EventBase
		{
			public DisposedEvent() : base()
			{ }
		}

		#endregion
		#region IReplicator implementation

		/// <summary>
		/// Each public call only queues an event and returns its task; all the work runs in the
		/// handlers.
		/// </summary>
		public Task<CollectionPublisherStatus> BindAsync()
			=> QueueEvent(new BindEvent()).Task;

		public Task Close()
			=> QueueEvent(new CloseEvent()).Task;

		/// <summary>
		/// Working reports as Ready; Initial, UnBinding, Closed and Final all report as
		/// Unavailable.
		/// </summary>
		public ReplicatorState GetReplicatorState()
		{
			return State is Setup ? ReplicatorState.Setup
				: State is Ready || State is Working ? ReplicatorState.Ready
				: State is Failed ? ReplicatorState.Failed
				: ReplicatorState.Unavailable;
		}

		/// <summary>
		/// Blocks the calling thread until the queued push completes, and rethrows its failure as
		/// the task's exception.
		/// </summary>
		public void Push()
			=> PushAsync().Wait();

		public Task<ReplicationResult> PushAsync()
			=> QueueEvent(new PushEvent()).Task;

		public void Pull()
			=> PullAsync().Wait();

		public Task<ReplicationResult> PullAsync()
			=> QueueEvent(new PullEvent()).Task;

		public Task<CollectionPublisherStatus> SetupAsync()
			=> QueueEvent(new SetupEvent()).Task;

		public Task SetManifest(IPublicationManifest manifest)
			=> QueueEvent(new ManifestEvent(manifest)).Task;

		public Task<CollectionPublisherStatus> UnBindAsync()
			=> QueueEvent(new UnBindEvent()).Task;

		/// <summary>
		/// Queues a DisposeEvent and blocks until the closing push and Final are done; once
		/// WasDisposed is set this does nothing.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			EnsureNotProcessing();

			if (!WasDisposed)
			{
				QueueEvent(new DisposeEvent()).Wait();
			}
		}

		#endregion
		#region IReplicatorContext implementation

		bool IReplicatorContext.IsCPKAvailable 
		{
			get
			{
				lock (_pkmap)
					return 0 < _pkmap.Count;
			}
		}

		/// <summary>
		/// A key with an identifier already present replaces the earlier one; the newest key is
		/// recomputed over the whole map under the same lock.
		/// </summary>
		void IReplicatorContext.RegisterCPK(CollectionProtectionKeySet keyset)
		{
			lock (_pkmap)
			{
				foreach (var x in keyset.CPKs)
				{
					Trace(Verbose, "M4707-18: CPK ("+x.KeyIdentifier.To20String()+") registered.");
					_pkmap[x.KeyIdentifier] = x;
				}
				_newestcpk = _pkmap.Values.OrderByDescending(e => e.PublicationTime).FirstOrDefault();
			}
		}

		/// <summary>
		/// A null identifier returns the newest key (null if none is registered); an unknown
		/// identifier returns null.
		/// </summary>
		ICollectionProtectionKey IReplicatorContext.LookupCPK(string keyid)
		{
			ICollectionProtectionKey value = null;

			lock (_pkmap)
			{
				if (keyid == null)
					value = _newestcpk;
				else if (_pkmap.TryGetValue(keyid, out var v))
					value = v;
			}

			return value;
		}

		#endregion
		#region replication task implementation

		/// <summary>
		/// async void, so no exception escapes: every path ends by queueing CompleteEvent, which
		/// leaves Setup. The manifest from the bind task is stored before the status is read, and
		/// BindResult is assigned last, only on success.
		/// </summary>
		async void SetupWork()
		{
			Exception error = null;

			try
			{
				Trace(Verbose, $"M4370-04: DORLERIA replication BIND collection {CollectionKey.To20String()} --> {Repository.Location} ...",
					new { URI = CollectionURI, KEY = CollectionKey.ToBase32(), LOC = Repository.Location, WITHCREATE = AllowCreate }.ToDebugString());

				var result = await new ReplicationBindTask(this).WithAllowCreate(AllowCreate).Start();

				InstallManifest(result.Manifest);

				// QueryPublisherStatus fails through Check when no replication record for this URI
				// and location exists, and that becomes the setup error.
				PublisherStatus = QueryPublisherStatus();

				// Notification listening starts in the background; setup completes without waiting
				// for it.
				if (!DORLERIAConfiguration.DisableNotificationsGlobally)
					Task.Factory.StartNew(() => InstallNotifications());

				Trace(Verbose, $"M4370-04: DORLERIA replication BIND completed {CollectionKey.To20String()}:", PublisherStatus.ToDebugString());
				BindResult = result;
			}
			catch (Exception ex)
			{
				error = ex.PruneToSignificant();
				Warning(ShowWarnings, $"W4371-03: DORLERIA replicator BIND failed: {error.Message}", error);
			}

			QueueEvent(new CompleteEvent(error));
		}

		/// <summary>
		/// Failures are only warned about; replication still runs, but pulls happen only when
		/// requested.
		/// </summary>
		async void InstallNotifications()
		{
			try
			{
				Trace(Verbose, $"W4553-06: DORLERIA replicator install notification listener ...", new { KEY = CollectionKey, LOCATION = Repository.Location }.ToDebugString());
				await (await Repository.GetProperty<INotificationService>(Security)).RegisterListener(CollectionKey, OnRepositoryNotification);
			}
			catch (Exception ex)
			{
				Warning(true, $"W4554-04: replicator notification installation failed: {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Stores the serialized manifest in the replication record for this URI and repository
		/// location.
		/// </summary>
		void InstallManifest(CollectionManifestPublication manifest)
		{
			byte[] d = Serializer.SerializeToArray(manifest);
			DbCommandContext db;

			using (db = new DbCommandContext(IO.GetConnection(), true))
			{
				DORLERIAReplicationDA.SetupReplication(db, CollectionURI, Repository.Location, d);
			}

			Trace(ShowManifest, $"M4270-17: DORLERIA replicator manifest installed:", manifest.ToDebugString());
		}

		/// <summary>
		/// Takes the first record and its first publication, and overwrites its State with the
		/// replicator's current state.
		/// </summary>
		CollectionPublisherStatus QueryPublisherStatus(DbCommandContext db)
		{
			var replicationstatus = DORLERIAReplicationDA.QueryReplicationStatus(db, CollectionURI, Repository.Location).FirstOrDefault();
			Check(replicationstatus != null, "E4271-08: DORLERIA replicator record was not found.");

			var publicationstatus = replicationstatus.Publications.FirstOrDefault();
			Check(publicationstatus != null, "E4271-09: DORLERIA replicator publication was not found.");

			publicationstatus.State = GetReplicatorState();

			return publicationstatus;
		}

		CollectionPublisherStatus QueryPublisherStatus()
		{
			using (var db = new DbCommandContext(IO.GetConnection(), true))
				return QueryPublisherStatus(db);
		}

		/// <summary>
		/// Locators are resolved from each entry's Source after the database connection is closed.
		/// </summary>
		StreamReplicationStatus[] PushReadPending()
		{
			StreamReplicationStatus[] pending;

			using (var db = new DbCommandContext(IO.GetConnection(), true))
			{
				pending = DORLERIAReplicationDA.Pull(db, CollectionURI, Repository.Location, UseAggregation).ToArray();
			}

			foreach (var x in pending)
				x.Locator = LocatorFormatter.FromSourceString(x.Source, Repository);

			return pending;
		}

		void ReportReplicationResult(ReplicationResult rr)
		{
			DbCommandContext db;

			using (db = new DbCommandContext(IO.GetConnection(), true))
			{
				DORLERIAReplicationDA.ReportResult(db, rr);
			}
		}

		/// <summary>
		/// Each caller fills only its own timestamp, pull the applied time and push the submitted
		/// time; the other stays default.
		/// </summary>
		void ReportPublisher(DateTime rtslast = default, DateTime atlast = default)
		{
			DbCommandContext db;

			using (db = new DbCommandContext(IO.GetConnection(), true))
			{
				DORLERIAReplicationDA.ReportReplicationStatus(db, CollectionURI, Repository.Location, rtssubmitted: rtslast, atapplied: atlast);
			}
		}

		/// <summary>
		/// Answers SetupEvent from the cached status without database or network access, and
		/// completes the action at once.
		/// </summary>
		void StatusInquire(DORLERIACollectionReplicator.SetupEvent e)
		{
			e.Result = PublisherStatus;
			ActionComplete(null);
		}

		/// <summary>
		/// Loops until the repository returns an empty batch: each pass re-reads the status, pulls
		/// publications after LastReceivedAT, applies them and reports the last publication's time
		/// as applied.
		/// </summary>
		async void PullWork()
		{
			Exception error = null;
			var loop = true;
			var perfe = new PerformanceEvent("DORLERIA.Replicator.PULL");

			try
			{
				do
				{
					var status = QueryPublisherStatus();
					var result = await new ReplicationPullTask(this, status.LastReceivedAT).Start();

					if (0 < result.Publications.Count)
					{
						var pushat = result.Publications.Last().PublicationTime;
						PullApply(result);
						ReportPublisher(rtslast: default, atlast: pushat);
						// Counts batches, not change sets.
						perfe.NumberOfEvents += 1;
					}
					else
						loop = false;
				}
				while (loop);
			}
			catch (Exception ex)
			{
				perfe.AddEventKey("DORLERIA.Replicator.PULL.Error");
				perfe.AddEventKey("DORLERIA.Replicator.PULL." + ex.GetType().Name);
				error = ex.PreserveStackTrace();
			}
			finally
			{
				perfe.Dispose();
			}

			QueueEvent(new CompleteEvent(error));
		}

		/// <summary>
		/// Change sets whose computed key already has a local status are skipped, so pulling the
		/// same publications again writes nothing twice. Example: 5 received with 2 already known
		/// gives n = 5 and m = 3.
		/// </summary>
		void PullApply(ReplicationResult pullresult)
		{
			DbCommandContext db;
			int n, m = n = 0;

			foreach (var publication in pullresult.Publications)
			{
				n++;

				var key = DORLERIADatabaseComputations.ComputeChangeSetKey(CollectionURI, publication.Author, publication.ChangeSetTime, publication.ChangeSetIdentifier);
				ChangeSetStatus lcsstate;

				using (db = new DbCommandContext(IO.GetConnection(), true))
					lcsstate = DORLERIAReplicationDA.GetChangeSetStatus(db, CollectionURI, key);

				if (lcsstate == null)
				{
					Trace(false, $"U4278-11: DORLERIA replication PULL change-set {key.To20String()} ...");

					var o = new WriteOptions { Origin = Repository};
					var changes = PublicationLoader.LoadPublicationChangeSet(publication, Repository);
					changes = IO.Write(changes, o);

					Trace(ShowChangeSets, $"M4278-12: DORLERIA replication PULL change-set inserted:", changes.ToDebugString());

					m++;
				}
			}

			Trace(Verbose, $"M4400-01: DORLERIA replication PULL received {n} change-set(s) of which {m} were applied.");
		}

		/// <summary>
		/// Aggregates first when enabled, then pushes in rounds until no pending streams remain;
		/// each round records upload results and advances the submitted time. The performance count
		/// adds streams and attachments over all rounds.
		/// </summary>
		async void PushWork()
		{
			Exception error = null;
			var perfe = new PerformanceEvent("DORLERIA.Replicator.PUSH");
			perfe.NumberOfEvents = 0;

			try
			{
				if (UseAggregation)
				{
					Trace(ShowAggregation, LogSeverity.network, $"R4930-12: DORLERIA replication AGGREGATE ...");
					new DORLERIA4925ChangeSetAggregator(IO, RepositoryManager.Instance.LocalStreamCache).AggregateCollection(CollectionURI);
				}
				else
					Trace(ShowAggregation, LogSeverity.network, $"M5015-03: DORLERIA replication PUSH aggregation not enabled.");

				while (true)
				{
					var pending = PushReadPending();

					if (pending.Length == 0)
						break;

					var result = await new ReplicationPushTask(this, pending).Start();

					if (0 < result.UploadsMissingLSR?.Count)
						Trace(true, LogSeverity.restraint, "Q5015-09: TODO: mark LSR-missing streams.");

					if(result.UploadResults != null)
						ReportReplicationResult(result);

					// DateTime.MinValue stands for nothing submitted in this round, so the
					// submitted time is left as it was.
					if (result.LastRTS != DateTime.MinValue)
					{
						ReportPublisher(rtslast: result.LastRTS);
						Trace(Verbose, $"M4400-02: DORLERIA replication PUSH sent {result.NumberOfStreams} stream(s) and attached {result.NumberOfAttachments} publication(s).");
					}

					perfe.NumberOfEvents += result.NumberOfStreams + result.NumberOfAttachments;
				}
			}
			catch (Exception ex)
			{
				error = ex.PruneToSignificant();
			}
			finally
			{
				perfe.Dispose();
			}

			QueueEvent(new CompleteEvent(error));
		}

		/// <summary>
		/// Undoes what SetupWork installed: the notification listener and the replication record,
		/// which is kept disabled, so the status lists the repository no more.
		/// </summary>
		async void UnBindWork(UnBindEvent trigger, bool isaction)
		{
			// When isaction is true the trigger is the Working action and ProcessComplete
			// completes it; otherwise it came through UnBinding, whose completion does not touch
			// it.
			Exception error = null;

			try
			{
				Trace(Verbose, $"M4370-05: DORLERIA replication UNBIND collection {CollectionKey.To20String()} --> {Repository.Location} ...");

				if (!DORLERIAConfiguration.DisableNotificationsGlobally)
					(await Repository.GetProperty<INotificationService>(Security)).UnRegisterListener(CollectionKey, OnRepositoryNotification);

				using (var db = new DbCommandContext(IO.GetConnection(), true))
					DORLERIAReplicationDA.SetupReplication(db, CollectionURI, Repository.Location, isdisabled: true);
			}
			catch (Exception ex)
			{
				error = ex;
			}

			QueueEvent(new CompleteEvent(error));
			if (!isaction) trigger.Complete(error);
		}

		#endregion
		#region asynchronous event handling

		/// <summary>
		/// Runs on the notification service's thread. Only the first notification since the last
		/// applied one queues an event; for example, three arriving during a pull give one
		/// NotifyEvent and one later pull.
		/// </summary>
		void OnRepositoryNotification(object sender, NotificationEventArgs e)
		{
			var x = false;

			lock (_syncroot)
			{
				_lastrnotify = UniqueTimeSource.GetUniqueTime();
				if (!_notifypending)
				{
					_notifypending = true;
					x = true;
				}
			}

			if(x)
				QueueEvent(new NotifyEvent());
		}

		/// <summary>
		/// Called only from Ready, either on entering it or on a NotifyEvent, so at most one pull
		/// is queued per pending flag.
		/// </summary>
		void ApplyNotification()
		{
			if (_notifypending)
			{
				_notifypending = false;
				QueueEvent(new PullEvent());
			}
		}

		#endregion
		#region worker task dispatching

		/// <summary>
		/// Any synchronous throw, such as the read-only check, is turned into a CompleteEvent so
		/// the Working state is still left.
		/// </summary>
		void ActionStart(IActionEvent e)
		{
			var code = e.Action;
			
			try
			{
				Trace(ShowActions, $"M4297-01: DORLERIA replication {code.ToString().ToUpper()} start ...");

				if (e is BindEvent be)
				{

					// If the bind task fails, task.Result in BindCompleted throws, and the second
					// continuation passes that fault to ActionComplete.
					new ReplicationBindTask(this)
						.Start()
						.ContinueWith(t => BindCompleted(t, be))
						.ContinueWith(ActionComplete);
				}
				else
				if (e is PushEvent)
				{
					EnsureRepositoryWriteAccess();
					PushWork();
				}
				else
				if (e is PullEvent)
				{
					PullWork();
				}
				else
				if (e is SetupEvent si)
				{
					StatusInquire(si);
				}
				else
				if (e is UnBindEvent ub)
				{
					UnBindWork(ub, true);
				}
				else
				{
					throw new ArgumentException($"E4271-05: DORLERIA replication action code {code} was not supported.");
				}
			}
			catch (Exception ex)
			{
				ActionComplete(ex);
			}
		}

		/// <summary>
		/// Having no bind result counts as read-only.
		/// </summary>
		void EnsureRepositoryWriteAccess()
		{
			if (!(BindResult?.IsWritable ?? false))
				throw new RepositoryAccessException($"E5175-19: repository {Repository.Location.Quote()} is read-only.");
		}

		/// <summary>
		/// Refreshes the cached status and sets it as the bind result before the manifest is read
		/// from the task.
		/// </summary>
		CollectionManifestPublication BindCompleted(Task<ReplicationBindResult> task, BindEvent bind)
		{
			PublisherStatus = QueryPublisherStatus();
			bind.Result = PublisherStatus;
			return task.Result.Manifest;
		}

		/// <summary>
		/// A null exception means success.
		/// </summary>
		void ActionComplete(Exception ex)
		{
			QueueEvent(new CompleteEvent(ex));
		}
		/// <summary>
		/// task.Exception is an AggregateException when the task faulted and null otherwise.
		/// </summary>
		void ActionComplete<T>(Task<T> task)
		{
			ActionComplete(task.Exception);
		}

		#endregion
	}
}
