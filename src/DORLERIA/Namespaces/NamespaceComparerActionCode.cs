using DORLERIA.Changes;
using Common;

namespace DORLERIA.Namespaces {
  // The legal comparison outcomes for Namespace processing and resolution of discrepancies.  
  public enum NamespaceComparerActionCode : int {
    /// <summary>
    /// none is 0, the default, meaning no action.
    /// </summary>
    none = 0,
    delete = 1,
    pass = 2,
    replace = 3,
    update = 4,
    skip = 5
  }
}
