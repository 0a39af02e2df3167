/*
 * Declares internal contracts for setting up collections: a factory consulted for each entry's
 * services, and a parameter set that carries a directory.
 */
using DORLERIA.FileSystems;
using DORLERIA.Messages;
using DORLERIA.Security;
using System.Collections.Concurrent;
using Security.Context;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using System.Dynamic;
using DORLERIA.Publications.Data;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Collections.Inventory;
using DORLERIA.Changes;
using DORLERIA;
using DORLERIA.Collections.Abstract;

namespace DORLERIA.Collections.Abstract {
  /// <summary>
  /// Supplies the default security context and the file system projector for each collection entry.
  /// </summary>
  internal interface ICollectionFactory {
    ISecurityContext GetDefaultSecurityContext(CollectionEntry entry);
    IFileSystemProjector CreateFileSystem(CollectionEntry entry);
  }
  /// <summary>
  /// Holds only the default container directory; being internal, it can be implemented only inside
  /// this assembly.
  /// </summary>
  internal interface ICollectionFactoryParameters {
    string DefaultContainerDirectory { get; }
  }
}
