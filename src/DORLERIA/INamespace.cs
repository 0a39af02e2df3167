using DORLERIA.Namespaces;

namespace DORLERIA {
  // A mounted namespace: read and write access together with its URI, label and repository.
  public interface INamespace : INamespaceIO, INamespaceWithURI, INamespaceWithLabel, INamespaceWithRepository {
  }
}
