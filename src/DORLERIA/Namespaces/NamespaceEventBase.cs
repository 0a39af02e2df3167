/*
 * Declares namespace event codes and the handler that receives NamespaceEventArgs; Modified is 0,
 * so an unset code reads as Modified, since no value stands for none.
 */
using DORLERIA.Changes;
using static System.Collections.Specialized.BitVector32;

namespace DORLERIA.Namespaces {
  public enum NamespaceEventCode : int {
    Modified = 0,
    Inserted = 1,
    Completed = 2,
    NotifyChange = 3,
    NotifySource = 4,
    AttributeSet = 5,
    AttributeDelete = 6,
    ManifestChanged = 7,
    CollectionMounted = 8,
    CollectionUnMounted = 9
  }
  public delegate void NamespaceEventHandler(object sender, NamespaceEventArgs e);
}
