#define fileattribassumedefault

using Common;
using DORLERIA.Namespaces;
using System.Security.Cryptography;

namespace DORLERIA.Changes {
  // These are used to create semi-persistent objects
  [PersistedEnumValues]
  public enum Template : int {
    /// <summary>
    /// invalid is 0, so an uninitialised Template is never mistaken for a real kind. The values are
    /// persisted and must not be renumbered.
    /// </summary>
    invalid = 0,
    any = 1,
    root = 2, // virtual entry -- not persisted.  Ignored.
    delete = 3,
    file = 4,
    directory = 5,
    attribute = 6
  }
}
