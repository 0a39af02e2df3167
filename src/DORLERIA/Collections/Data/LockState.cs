/*
 * Lifecycle states that a lock handle reports through ILockHandle.State.
 */
namespace DORLERIA.Collections.Data {
  public enum LockState : int {
    Initial,
    Waiting,
    Active,
    Released,
    Cancelled
  }
}
