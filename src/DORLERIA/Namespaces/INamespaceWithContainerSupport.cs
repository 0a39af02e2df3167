using DORLERIA.Changes;

namespace DORLERIA.Namespaces {
  // This is for namespace implementations that return a ElementNotFoundException in the event there is no occurrence whereby the namespace-wrapped system continues to keep a container namespace open ... such as a directory on a file system, we need to know that there is a container node
  public interface INamespaceWithContainerSupport {
    /// <summary>
    /// The returned change set may be empty when the content already exists.
    /// </summary>
    ChangeSet CommitPendingWrites(ChangeSet cset); // specify how to update the pending changeset at the time of the write.  If the content already exists, there may not be any changes AND, we need to know which parent container nodes are active.
    /// <summary>
    /// Flushing returns without waiting unless wait is true.
    /// </summary>
    void FlushPendingWrites(bool wait = false);
  }
}
