/*
 * Gives callers a handle wrapper: GetHandle starts the handle and returns its completion task, and
 * Cancel releases the handle.
 */
using System.Threading.Tasks;

namespace DORLERIA.Collections.Locking
{
	internal class LockWaiter : ILockWaiter
	{
		private readonly LockHandle _handle;

		public LockWaiter(LockHandle handle)
		{
			_handle = handle ?? throw new System.ArgumentNullException(nameof(handle));
		}

		public Task<ILockHandle> GetHandle() => _handle.Start();

		public void Cancel() => _handle.Release();
	}
}
