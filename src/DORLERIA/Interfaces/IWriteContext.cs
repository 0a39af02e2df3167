/*
 * Declares a write context that exposes its input ChangeSet; the root variant adds the stream
 * content transfers for that write.
 */
using DORLERIA.Changes;
using System.Collections.Generic;

namespace DORLERIA.Interfaces {
  public interface IWriteContext {
    ChangeSet InputChangeSet { get; }
  }

  // For root file system implementation specifically
  public interface IWriteContextRoot : IWriteContext {
    IEnumerable<DORLERIA.Namespaces.StreamContentTransfer> Transfers { get; }
  }
}
