/*
 * Adds opening a modify stream for a path to a local file-system namespace.
 */
using System.IO;

namespace DORLERIA.Interfaces {
  public interface ILocalFileSystemModifyAccess : ILocalFileSystemNamespace {
    Stream OpenModifyStream(string path);
  }
}
