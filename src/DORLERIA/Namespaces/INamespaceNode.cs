/*
 * Declares a namespace node with a null flag and a segmented path.
 */
using DORLERIA.Changes;

namespace DORLERIA.Namespaces {
  public interface INamespaceNode {
    bool IsNull { get; }
    INamespaceIO N { get; }
    ChangeRadical R { get; }
    string[] Path { get; }
  }
}
