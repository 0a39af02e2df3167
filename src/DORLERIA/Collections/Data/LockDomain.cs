/*
 * Names the scope of a lock: local, or at the master repository.
 */
namespace DORLERIA.Collections.Data {
  public enum LockDomain : int {
    Local,
    MasterRepository
  }
}
