/*
 * Declares a pending lock request: await GetHandle, or call Cancel.
 */
using DORLERIA.Collections.Data;
using System.Threading.Tasks;

namespace DORLERIA.Collections {
  public interface ILockWaiter {
    Task<ILockHandle> GetHandle();
    void Cancel();
  }
}
