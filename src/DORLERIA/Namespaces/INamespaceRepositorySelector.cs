/*
 * Declares choosing a stream repository for a segmented path.
 */
using DORLERIA.Streams;

namespace DORLERIA.Namespaces {
  public interface INamespaceRepositorySelector {
    IStreamRepository SelectRepository(string[] path);
  }
}
