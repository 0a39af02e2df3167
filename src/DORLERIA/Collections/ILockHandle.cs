/*
 * Declares a lock handle with owner, token, state, acquisition and expiry times and timeout flags;
 * it has both Release and IDisposable.
 */
using DORLERIA.Collections.Data;
using System;

namespace DORLERIA.Collections {
  public interface ILockHandle : IDisposable {
    bool IsExclusive { get; }
    string Owner { get; }
    string Token { get; }
    LockState State { get; }
    bool WasAcquired { get; }
    DateTime AcquisitionStartTime { get; }
    DateTime ExpirationTime { get; }
    bool IsExpired { get; }
    bool IsWaitTimeout { get; }
    void Release();
  }
}
