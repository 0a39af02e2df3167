/*
 * Declares the lock record for one path: it hands out waiters, lists active or all handles, and
 * releases by token.
 */
using DORLERIA.Collections.Data;
using System.Collections.Generic;

namespace DORLERIA.Collections {
  public interface ILockEntry {
    string Path { get; }
    ILockWaiter GetWaiter(LockParameters parameters);
    IEnumerable<ILockHandle> QueryActive(string token = null);
    IEnumerable<ILockHandle> GetAllHandles();
    void Release(string token);
  }
}
