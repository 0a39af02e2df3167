/*
 * Runs a per-path lock state machine whose every transition happens inside event handlers queued
 * through QueueEvent. Lock requests enter a FIFO waiter queue, and FlushQueue grants the head of
 * the queue while it is compatible with the current holders. A granted handle with a positive
 * domain escalates the entry: it takes a GARRIVAN distributed lock on the master repository and
 * pulls the replication before the handle is signalled. When the last holder releases, the entry
 * deescalates by pushing and releasing that lock, then returns to Idle. The asynchronous steps
 * report back only through events, so state changes stay serialized. _waiters and _active are
 * guarded by _syncroot, and _tokenmap by its own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA.Repositories;
using DORLERIA.FileSystems;

using Common;

using DORLERIA.Collections.Data;
using System.Collections.Concurrent;
using Common.Stateful;

namespace DORLERIA.Collections.Locking
{
	/// <summary>Represents a lock overtop a node within the file system namespace.</summary>
	/// <remarks>Named lock entry for the lock manager such that a master repository and local cache can be co-manipluated.</remarks>
	internal class LockEntry : StatefulObject, ILockEntry
	{
		/// <summary>
		/// Marks the states in which new handles may be queued; Failed derives from StateBase
		/// directly, so a request made after a failure is reported as unhandled.
		/// </summary>
		private abstract class AcceptWaiter : StateBase
		{
			protected AcceptWaiter()
			{
			}
		}

		private class Idle : AcceptWaiter {}

		private class Acquired : AcceptWaiter
		{
			public bool Exclusive { get; }

			/// <summary>
			/// Set once escalation finishes, holding the replication, repository and GARRIVAN handle so
			/// the last release can push and unlock.
			/// </summary>
			public EscalationCompletedEvent Deescalate { get; set; }

			public Acquired (bool exclusive) => Exclusive = exclusive;

			public override string ToString() => base.ToString() + "(" + (Exclusive ? "X" : "S") + ")";
		}

		/// <summary>
		/// Keeps the Acquired state object that was left, so it can be reinstated with its mode
		/// once escalation ends.
		/// </summary>
		private class Escalating : AcceptWaiter
		{
			public Acquired Previous { get; }

			public Escalating (Acquired previous) => Previous = previous;
		}

		private class Deescalating : AcceptWaiter
		{
			public EscalationCompletedEvent Escalator { get; }

			public Deescalating (EscalationCompletedEvent e) => Escalator = e;
		}

		private class Failed : StateBase
		{
			public Exception Error { get; }

			public Failed (Exception error) => Error = error;
		}

		private abstract class HandleEvent : EventBase
		{
			public LockHandle Handle {get;}

			public HandleEvent (LockHandle handle) => Handle = handle;
		}

		private class EnqueueHandleEvent : HandleEvent
		{
			public EnqueueHandleEvent (LockHandle handle) : base(handle) {}
		}

		private class GrantLockEvent : HandleEvent
		{
			public GrantLockEvent (LockHandle handle) : base(handle) {}
		}

		/// <summary>
		/// Besides completing escalation, this event is stored on Acquired.Deescalate and later
		/// carried by Deescalating, so it serves as the context for the push and unlock.
		/// </summary>
		private class EscalationCompletedEvent : EventBase
		{
			public IFileSystemReplication Replication { get; }
			public IRepositoryLocator Repository { get; }
			public IDistributedLockHandle GarrivanHandle { get; }

			public EscalationCompletedEvent (IFileSystemReplication replication, IRepositoryLocator rmaster, IDistributedLockHandle lhandle)
			{
				Replication = replication;
				Repository = rmaster;
				GarrivanHandle = lhandle;
			}
		}

		private class EscalationNotPossibleEvent : EventBase {}
		private class DeescalationCompletedEvent : EventBase {}

		private class ReleaseLockEvent : HandleEvent
		{
			public ReleaseLockEvent (LockHandle handle) : base(handle) {}
		}

		private class ErrorEvent : EventBase
		{
			public Exception Error { get; }

			public ErrorEvent (Exception error) => Error = error;
		}

		/// <summary>
		/// Maps a token to its handle so Release(string) and QueryActive can find handles by token;
		/// entries are added at enqueue time.
		/// </summary>
		private readonly Dictionary<string, LockHandle> _tokenmap;
		private readonly HashSet<LockHandle> _active;
		/// <summary>
		/// Handles waiting to be granted, in arrival order.
		/// </summary>
		private readonly LockWaiterQueue _waiters;
		/// <summary>
		/// Handles granted with a positive domain that are waiting for the escalation to finish
		/// before they are signalled.
		/// </summary>
		private readonly Queue<LockHandle> _escalating;

		/// <summary>
		/// Mode of the most recently granted handle; it is cleared on every release of an active
		/// handle, and shared waiters are granted only while it is false.
		/// </summary>
		private bool _isexclusive;
		/// <summary>
		/// Collects GARRIVAN handles to be disposed when the entry returns to Idle or fails.
		/// </summary>
		private DisposalContext _lockwaste;
		private ReplContext _replctx;

		internal LockManager Manager { get; }

		internal string TokenPrefix { get; }

		internal string[] Segments { get; }

		public string Path { get; }

		private readonly object _syncroot = new object();

		public LockEntry (LockManager manager,IEnumerable<string> path)
		{
			Manager = manager ?? throw new ArgumentNullException(nameof(manager));
			Segments = path.ToArray();
			Path = Segments.ToPath();

			// The SHA-256 of the path becomes the suffix of every token this entry issues, so a
			// token identifies the path it belongs to.
			TokenPrefix = StringExtensions.ToSHA256(Path).To20String();

			_waiters = new LockWaiterQueue();
			_active = new HashSet<LockHandle>();
			_tokenmap = new Dictionary<string, LockHandle>();
			_escalating = new Queue<LockHandle>();

			AddHandler<EnqueueHandleEvent>(ProcessEnqueueHandle);
			AddHandler<GrantLockEvent>(ProcessGrantLock);

			AddHandler<EscalationCompletedEvent>(ProcessEscalationCompleted);
			AddHandler<EscalationNotPossibleEvent>(ProcessEscalationNotPossible);
			AddHandler<DeescalationCompletedEvent>(ProcessDeescalationCompleted);

			AddHandler<ReleaseLockEvent>(ProcessReleaseLock);
			AddHandler<ErrorEvent>(ProcessError);
    	}

		public override string ToString() => GetType().Name;

		protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(Diagnostics.DORLERIALockEventsTraceFlag));

		private bool ShowLocks => ClassTrace.IsTraceEnabled(typeof(Diagnostics.DORLERIALockEntryTraceFlag));

		private bool Verbose => ClassTrace.IsTraceEnabled(typeof(Diagnostics.DORLERIALockVerboseTraceFlag));

		private bool ShowGARRIVAN => Verbose || ClassTrace.IsTraceEnabled(typeof(Diagnostics.DORLERIALockGARRIVANTraceFlag));

		private void TraceLock (string prefix,LockHandle next)
		{
			// When tracing is enabled, exclusive locks are logged at error severity and shared
			// locks at warning severity, which makes them easy to tell apart in logs.
			if (ShowLocks)
				Log.Create(next.IsExclusive ? LogSeverity.error : LogSeverity.warning)
					.WithHeader("M4325-02: LOCK " + prefix + " <" + next.Token + "> " + Path.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " (" + (next.IsExclusive ? "exclusive" : "shared") + ").")
					.Submit();
		}

		private void Check (bool condition,string message = null)
		{
			if (!condition)
				throw new ApplicationException(message ?? "M4612-13: lock entry check error.");
		}

		/// <summary>
		/// Entering Idle disposes leftover GARRIVAN handles off this thread and then grants whatever
		/// queued up meanwhile; Escalating and Deescalating start their asynchronous work here.
		/// </summary>
		protected override void OnEnterState (StateBase snew)
		{
			base.OnEnterState(snew);

			if (snew is Idle)
			{
				DisposalContext disposal = DetachLockWaste();

				if (disposal != null)
					DeferredCompletionWorker.Instance.QueueWork(() => disposal.Dispose());

				FlushQueue();
			}
			else
			if (State is Escalating)
				EscalateLock();
			else
			if (State is Deescalating dd)
				DeescalateLock(dd.Escalator);
		}

		private void ProcessEnqueueHandle (EnqueueHandleEvent e)
		{
			// The first request moves the machine out of Initial; entering Idle flushes the queue,
			// which is still empty at that point.
			if (State is Initial)
				SetState(new Idle());

			if (State is AcceptWaiter)
			{
				lock (_tokenmap)
					_tokenmap.Add(e.Handle.Token, e.Handle);

				lock (_syncroot)
					_waiters.Add(e.Handle);

				// A request is granted at once only from Idle, or when it is shared and the
				// current holders are shared. In every other state it waits in the queue until
				// Idle is entered again. For example, with shared holders a new exclusive request
				// waits until all of them have released.
				if (State is Idle || (State is Acquired a1 && !a1.Exclusive && !e.Handle.IsExclusive))

					FlushQueue();
			}
			else
			{
				ReportUnhandledEvent(e);
			}
		}

		private void ProcessGrantLock (GrantLockEvent e)
		{
			LockHandle handle = e.Handle;

			try
			{
				// A positive domain asks for escalation to the master repository; the handle is
				// only signalled after the GARRIVAN lock and pull finish.
				switch (0 < handle.Domain)
				{
					case true:

						if (State is Acquired done && done.Deescalate != null)
						{
							SignalHandle(handle, true);
						}
						else
						if (State is Acquired previous)
						{
							_escalating.Enqueue(handle);
							SetState(new Escalating(previous));
						}
						else
						if (State is Escalating)
						{
							_escalating.Enqueue(handle);
						}
						else
						{
							// This exception is caught below, so the handle is cancelled instead
							// of being left waiting.
							throw new InvalidOperationException($"E4613-11: cannot escalate in state [{State}].");
						}

						break;

					case false:

						SignalHandle(e.Handle, true);
						break;
				}
			}
			catch (Exception error)
			{
				Warning(true, "W4683-09: lock grant failed: " + error.Message, error);
				SignalHandle(e.Handle, false);
			}
		}

		private void ProcessEscalationCompleted (EscalationCompletedEvent e)
		{
			if (State is Escalating es1)
				EscalationComplete(es1.Previous, e);
			else
				ReportUnhandledEvent(e);
		}

		private void ProcessEscalationNotPossible (EscalationNotPossibleEvent e)
		{
			if (State is Escalating es1)
				EscalationComplete(es1.Previous, null);
			else
				ReportUnhandledEvent(e);
		}

		private void ProcessDeescalationCompleted (DeescalationCompletedEvent e)
		{
			if (State is Deescalating)
				SetState(new Idle());
			else
				ReportUnhandledEvent(e);
		}

		private void ProcessReleaseLock (ReleaseLockEvent e)
		{
			if (State is Acquired acquired)
				ReleaseOne(acquired, e.Handle);
			else
			if (State is Escalating escalating && !_escalating.Contains(e.Handle))
				// The other holders and waiters are released as when acquired; a handle waiting
				// for the escalation stays active, so the entry keeps its state.
				ReleaseOne(escalating.Previous, e.Handle);
			else
				ReportUnhandledEvent(e);
		}

		private void ProcessError (ErrorEvent e)
		{
			if (!(State is Failed))
			{
				// Failed has no outgoing transition here, so after the first error every later
				// event on this entry is reported as unhandled.
				Warning(true, $"E5127-01: ### FATAL ### lock entry error in state [{State}]:", e.Error);
				SetState(new Failed(e.Error));

				DisposalContext disposal = DetachLockWaste();

				if (disposal != null)
					DeferredCompletionWorker.Instance.QueueWork(() => disposal.Dispose());

				// Only handles still waiting for escalation are cancelled; handles that were
				// already signalled are not touched.
				while (0 < _escalating.Count)
					SignalHandle(_escalating.Dequeue(), false);
			}
		}

		public IEnumerable<ILockHandle> GetAllHandles()
		{
			lock (_syncroot)
				return _waiters.Concat(_active).ToList();
		}

		public ILockWaiter GetWaiter (LockParameters parameters)
		{
			LockHandle handle = new LockHandle(this, parameters);

			// The handle is only queued here; it is granted or cancelled later by the event thread
			// and observed through the returned waiter.
			QueueEvent(new EnqueueHandleEvent(handle));

			return new LockWaiter(handle);
		}

		public IEnumerable<ILockHandle> QueryActive (string token = null)
		{
			lock (_syncroot)
				return token == null
					? _active.ToList()
					: _tokenmap.TryGetValue(token, out LockHandle handle) && _active.Contains(handle)
					? new ILockHandle[] { handle }
					: new ILockHandle[0];
		}

		public void OnTick()
		{
			List<LockHandle> expiration;

			lock (_syncroot)
				expiration = _waiters.Where(e => e.IsWaitTimeout).Concat(_active.Where(e => e.IsExpired)).ToList();

			if (expiration.Any())
				foreach (LockHandle handle in expiration)
					Release(handle);
		}

		public void Release (ILockHandle argument)
		{
			if (argument is LockHandle handle)
			{
				QueueEvent(new ReleaseLockEvent(handle));
			}
			else
			{
				throw new ArgumentException("E4613-07: bad handle.");
			}
		}

		public void Release (string token)
		{
			LockHandle lh = null;

			lock (_tokenmap)
				_tokenmap.TryGetValue(token, out lh);

			if (lh != null)
			{
				Release(lh);
			}
			else
			{
				// An unknown token is only logged; nothing is thrown.
				Warning(true, "W4613-06: invalid handle specified to release.");
			}
		}

		private bool RemoveActive (LockHandle handle)
		{
			lock (_syncroot)
				return _active.Remove(handle);
		}

		private void ReleaseOne (Acquired acquired, LockHandle handle)
		{
			// An active handle leaves _active; a handle that is not active is treated as a waiter,
			// removed from the queue and cancelled.
			if (RemoveActive(handle))
			{
				_isexclusive = false;
				Manager.ReportLock(handle, false);
				TraceLock("-----", handle);

				// The last release ends the acquisition: an escalated acquisition goes to
				// Deescalating so the push and unlock run, and any other goes straight to Idle.
				if (_active.Count == 0)
				{
					if (acquired.Deescalate is EscalationCompletedEvent e1)
						SetState(new Deescalating(e1));
					else
						SetState(new Idle());
				}
			}
			else
			{
				lock (_syncroot)
					_waiters.Remove(handle);

				SignalHandle(handle, false);
			}
		}

		private async void EscalateLock()
		{
			// A replication context must not be pending when escalation starts.
			Check(_replctx == null);

			IDistributedLockHandle lhandle;

			try
			{
				IEnumerable<string> relpath;
				IDistributedLockingService mls;

				// The collection must be open, replicate its file system and have a master
				// repository; if any of these is missing, escalation is skipped and the waiting
				// handles are still granted.
				if (Manager.Collections.OpenCollection(Segments, true) is ICollectionManagerEntry colentry)
					if (colentry.FS is IFileSystemReplication replication)
						if (colentry.MasterRepository is IRepositoryLocator rmaster)
						{
							rmaster.GetRepositoryService(out mls, colentry.Security);

							// The anchor uses the path below the collection's presentation path;
							// for segments [c, d, e] under a presentation path of length 1,
							// relpath is [d, e].
							relpath = Segments.Skip(colentry.PresentationPath.Length);
							byte[] anchor = ComputeGarrivanAnchor(colentry, relpath);

							// The GARRIVAN mode follows the current local mode, so an exclusive local
							// lock takes an exclusive distributed lock.
							lhandle = mls.OpenHandle(anchor, _isexclusive);

							Trace(ShowGARRIVAN, "M4612-11: acquiring GARRIVAN lock ...");

							// Because this method is async void, every outcome, including
							// exceptions, must come back as a queued event; the state is never
							// changed directly from this continuation.
							await lhandle.Acquire();

							// The acquired handle is registered as lock waste so that entering
							// Idle or Failed disposes it.
							AddLockWaste(lhandle);

							Trace(ShowGARRIVAN, "M4613-03: pull master replication ...");

							await replication.PullAsync(rmaster);

							QueueEvent(new EscalationCompletedEvent(replication, rmaster, lhandle));

							return;
						}

				Warning(true, "W5126-07: lock escalation not possible, continue.");
				QueueEvent(new EscalationNotPossibleEvent());
			}
			catch (Exception e1)
			{
				e1 = e1.PruneToSignificant();
				Warning(true, "W4612-12: lock escalation failed: " + e1.Message, e1);
				QueueEvent(new ErrorEvent(e1));
			}
		}

		// NOTE: ctx may legitamitely be null

		private void EscalationComplete (Acquired acquired, EscalationCompletedEvent e)
		{
			// Escalation happens once per acquisition; a second one on the same Acquired object
			// indicates a broken sequence.
			Check(acquired.Deescalate == null);
			acquired.Deescalate = e;
			// The same Acquired object is reinstated, keeping its mode and, when escalation
			// succeeded, the event needed to deescalate. When escalation was not possible
			// Deescalate stays null, so a later positive-domain grant escalates again.
			SetState(acquired);

			while (0 < _escalating.Count)
				SignalHandle(_escalating.Dequeue(), true);
		}

		/// <summary>
		/// Push happens before the GARRIVAN handle is released so others see the pushed content; errors
		/// are logged and the state still returns to Idle.
		/// </summary>
		private async void DeescalateLock (EscalationCompletedEvent e)
		{
			try
			{
				Trace(ShowGARRIVAN, "M4613-12: push master replication ...");

				await e.Replication.PushAsync(e.Repository);

				Trace(ShowGARRIVAN, "M4613-12: release GARRIVAN handle ...");

				e.GarrivanHandle.Dispose();
			}
			catch (Exception e1)
			{
				e1 = e1.PruneToSignificant();
				Warning(true, $"E5127-04: descalate error [{e1.GetType().Name}]:", e1);
			}

			QueueEvent(new DeescalationCompletedEvent());
		}

		private void FlushQueue()
		{
			// Must run while the state machine is processing an event, because it reads State and
			// changes it.
			Check(IsProcessing);

			while (true)
			{
				bool auth = false;

				LockHandle next;

				lock (_syncroot)
				{
					// Only the head of the queue is examined, giving strict FIFO order. An
					// exclusive head needs _active to be empty, and a shared head needs the
					// holders to be shared. A shared request queued behind a blocked exclusive one
					// therefore also waits.
					if ((next = _waiters.FirstOrDefault()) == null)

						break;
					else
					if (next.IsExclusive)
						if (_active.Count == 0)
							auth = true;
					else;
					else
						if (!_isexclusive)
							auth = true;
				}

				if (!auth)

					break;

				lock (_syncroot)
				{
					_waiters.RemoveHead();
					_active.Add(next);
					_isexclusive = next.IsExclusive;
				}

				// Moving to Acquired happens only from Idle; later shared grants keep the existing
				// Acquired object and its mode.
				if (State is Idle)
					SetState(new Acquired(next.IsExclusive));

				TraceLock("+++++", next);

				// we must report the lock early so the collection manager won't close the collection on the tail end of a tick

				Manager.ReportLock(next, true);

				// Signalling is deferred to GrantLockEvent so that the escalation decision is made
				// per handle in event order.
				QueueEvent(new GrantLockEvent(next));
			}
		}

		private void AddLockWaste (IDistributedLockHandle lhandle)
		{
			lock (_syncroot)
			{
				// The DisposalContext is created lazily for the first handle of each batch.
				_lockwaste = _lockwaste ?? new DisposalContext(true);
				_lockwaste.AddDisposal(lhandle);
			}
		}

		private DisposalContext DetachLockWaste()
		{
			// The current batch is handed over and the field reset, so each set of handles is
			// disposed once and the next escalation starts a new batch.
			DisposalContext lockwaste = _lockwaste;

			_lockwaste = null;

			return lockwaste;
		}

		// computed from collection uri and document presentation path

		private byte[] ComputeGarrivanAnchor (ICollectionManagerEntry colentry,IEnumerable<string> relpath) =>
			StringExtensions.ToSHA256(colentry.CollectionURI + "/" + string.Join("/", relpath));

		private async Task PushAfter()
		{
			Check(_replctx != null);

			try
			{
				await _replctx.Replication.PushAsync(_replctx.Repository);
			}
			catch (Exception e1)
			{
				Warning(true, "W4613-05: GARRIVAN push problem: " + e1.Message, e1);
			}
			finally
			{
				_replctx = null;
			}
		}

		/// <summary>Gets or sets cache replication and lock context.</summary>
		/// <remarks>Created when the lock is wating to escalate to the master repository and disposed after a release has occured.</remarks>

		private class ReplContext
		{
			public IFileSystemReplication Replication { get; }
			public IRepositoryLocator Repository { get; }

			public ReplContext (IFileSystemReplication replication, IRepositoryLocator rmaster)
			{
				Replication = replication;
				Repository = rmaster;
			}
		}

		private void SignalHandle (LockHandle handle, bool active)
		{
			handle.Signal(active);
		}
	}
}
