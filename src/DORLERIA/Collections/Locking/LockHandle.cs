/*
 * Represents one lock request together with its lifecycle and the task that a waiter awaits. Start
 * moves Initial to Waiting and returns the task. The entry's Signal completes the task as Active
 * or cancels it. Release turns an Active handle into Released and tells the entry to free it.
 * Timeouts and tokens are fixed at construction from a unique timestamp.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Common;

using DORLERIA.Collections.Data;

namespace DORLERIA.Collections.Locking
{
	internal class LockHandle : ILockHandle, IDisposable
	{
		public const double AcquisitionTimeout = 5.0;	// seconds

		/// <summary>
		/// Process-wide counter incremented atomically so every handle gets a distinct ID for
		/// ToString.
		/// </summary>
		private static int _seed = 0;

		public DateTime AcquisitionStartTime { get; }

		public ICollectionManager Collections => Entry.Manager.Collections;

		private TaskCompletionSource<ILockHandle> CompletionSource { get; }

		public LockDomain Domain => Parameters.Domain;

		public LockEntry Entry { get; }

		public DateTime ExpirationTime { get; }

		private int ID { get; }

		/// <summary>
		/// A handle that is not Active becomes a wait timeout 5 seconds after its creation, and
		/// OnTick then releases it.
		/// </summary>
		public bool IsWaitTimeout => !WasAcquired && AcquisitionStartTime.AddSeconds(AcquisitionTimeout) < DateTime.UtcNow;

		public bool IsExclusive => Parameters.Exclusive;

		/// <summary>
		/// Expiration counts from creation, not from acquisition; with the default 30 second
		/// timeout, a handle created at T expires at T plus 30 seconds even if it was granted late.
		/// </summary>
		public bool IsExpired => ExpirationTime < DateTime.UtcNow;

		public string Owner => Parameters.Owner;

		protected LockParameters Parameters { get; }

		private object SyncRoot { get; }

		public LockState State { get; private set; }

		public string Token { get; }

		private DateTime Timestamp { get; }

		private TimeSpan Timeout => Parameters.Timeout ?? new TimeSpan(0, 0, 30);

		public bool WasAcquired => State == LockState.Active;

		public LockHandle (LockEntry entry,LockParameters parameters)
		{
			Entry = entry ?? throw new ArgumentNullException(nameof(entry));

			// The parameters are cloned, so a caller that changes its own object afterwards does
			// not affect this handle; null parameters throw.
			LockParameters pc = parameters?.Clone();

			if (pc == null)

				throw new ArgumentNullException(nameof(parameters));

			Parameters = pc;
			SyncRoot = new object();
    		ID = Interlocked.Increment(ref _seed);

			CompletionSource = new TaskCompletionSource<ILockHandle>();

			Timestamp = UniqueTimeSource.GetUniqueTime();
			AcquisitionStartTime = Timestamp;
			ExpirationTime = Timestamp.Add(Timeout);

			// The encoded timestamp is reversed and uppercased, then joined to the entry prefix
			// with a dash; an encoding "abc" would give "CBA-" followed by the prefix.
			Token = new string(DateTimeEncoding.EncodeBase36(Timestamp).ToCharArray().Reverse().ToArray()).ToUpper() + "-" + Entry.TokenPrefix;
		}

		private bool Verbose => ClassTrace.IsTraceEnabled(typeof(Diagnostics.DORLERIALockHandleTraceFlag));

		public override string ToString() => GetType().Name + "(" + ID.ToString() + ")";

		[Conditional("DEBUG")]
		private void Trace (bool condition,string message,params object[] data)
		{
			if (condition)
				Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data)
					.Submit();
		}

		private void Check (bool condition, string message = null)
		{
			if (!condition)
				throw new ApplicationException(message ?? "M4331-03: lock handle check error.");
		}

		private void SetState(LockState snew)
		{
			// Only Active and Cancelled complete the task. Those states are reached only from
			// Initial or Waiting through Signal, so SetResult or SetCanceled runs at most once.
			if (snew != State)
			{
				State = snew;

				switch (State)
				{
					case LockState.Active:

						CompletionSource.SetResult(this);
						break;

					case LockState.Cancelled:

						CompletionSource.SetCanceled();
						break;
				}
			}
		}

		public void Dispose()
		{
			// Disposing releases the lock only if it is Active; otherwise it has no effect.
			Release();
			GC.SuppressFinalize(this);
		}

		public Task<ILockHandle> Start()
		{
			lock (SyncRoot)
			{
				// Repeated calls return the same task without changing state.
				if (State == LockState.Initial)
				{
					SetState(LockState.Waiting);
				}
			}

			return CompletionSource.Task;
		}

		/// <summary>
		/// Only Initial or Waiting handles are signalled, so late grants or cancels after release
		/// are ignored.
		/// </summary>
		public void Signal(bool active)
		{
			lock (SyncRoot)
				if (State == LockState.Waiting || State == LockState.Initial)
				{
					if (active)
					{
						SetState(LockState.Active);
					}
					else
					{
						SetState(LockState.Cancelled);
					}
				}
		}

		public void Release()
		{
			bool release = false;

			lock (SyncRoot)
				if (State == LockState.Active)
				{
					SetState(LockState.Released);
					release = true;
				}

			if (release)
				Entry.Release(this);
		}
	}
}
