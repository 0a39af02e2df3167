/*
 * Declares a namespace that carries a text label.
 */
namespace DORLERIA.Namespaces {
  public interface INamespaceWithLabel {
    string Label { get; }
  }
}
