// A catch all interface that allows the process to implement error checking between components that are not otherwise part of the interface
using System;

namespace DORLERIA.Interfaces {
  /// <summary>
  /// When the extension does not yet exist, the factory, which may be null, builds it from the
  /// base.
  /// </summary>
  public interface IWorkspaceServices {
    T GetExtension<T>(Func<ICollectionManagerBase, T> factory = null);
  }
}
