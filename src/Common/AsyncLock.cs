/*
 * Provides mutual exclusion for async code by pairing a one-slot semaphore with a disposable
 * Releaser that frees the slot.
 */
using System;
using System.Threading;
using System.Threading.Tasks;


namespace Common
{
	public sealed class AsyncLock
	{
		private readonly Task<Releaser> _releaser;
		private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

		public AsyncLock()
		{
			_releaser = Task.FromResult(new Releaser(this));
		}


		public Task<Releaser> LockAsync()
		{
			Task wait = _semaphore.WaitAsync();
			// If the slot was free right away, the cached completed task is returned, so no new
			// task is allocated.
			if (wait.IsCompleted)
				return _releaser;
			else
				return wait.ContinueWith((_, state) => new Releaser((AsyncLock) state),
					this, TaskScheduler.Default);
		}


		public readonly struct Releaser : IDisposable
		{
			private readonly AsyncLock _toRelease;


			internal Releaser(AsyncLock toRelease) { _toRelease = toRelease; }


			public void Dispose()
			{
				// A default Releaser has no owner, so disposing it releases nothing.
				if (_toRelease != null)
					_toRelease._semaphore.Release();
			}
		}
	}
}
