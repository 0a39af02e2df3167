/*
 * Declares namespace events for inserts, completions, attribute set and delete, and manifest
 * changes, all using NamespaceEventHandler.
 */
namespace DORLERIA.Namespaces {
  public interface INamespaceEvents {
    event NamespaceEventHandler Inserted;
    event NamespaceEventHandler Completed;
    event NamespaceEventHandler AttributeSet;
    event NamespaceEventHandler AttributeDeleted;
    event NamespaceEventHandler ManifestChanged;
  }
}
