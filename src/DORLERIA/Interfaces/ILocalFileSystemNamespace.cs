/*
 * Declares a local namespace rooted at BasePath; Open returns a namespace and, through remainder,
 * a string array.
 */
using DORLERIA.Content;
using Common;

namespace DORLERIA.Interfaces {
  [ObjectFactory]
  public interface ILocalFileSystemNamespace : INamespace {
    string BasePath { get; }
    event ContentResolutionEventHandler ContentResolution;
    INamespace Open(string path, out string[] remainder);
  }
}
