using DORLERIA.Changes;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;

namespace DORLERIA {
  // The generic resource locater / namespace interface that clients use to access data
  // Using this interface requires the processing of calls synchronously (so there is no blocking state)
  public interface INamespaceIO {
    /// <summary>
    /// Both calls are synchronous; the returned change set carries the outcome rather than a task.
    /// </summary>
    ChangeSet Write(ChangeSet cset, WriteOptions options = null);
    ChangeSet Read(ReadOptions query = null);
  }
}
