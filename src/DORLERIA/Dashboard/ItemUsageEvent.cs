using Common;

namespace DORLERIA.Dashboard {
  /// <summary>
  /// Unspecified is 0, so a report that sets no event keeps this default.
  /// </summary>
  public enum ItemUsageEvent : int {
    Unspecified = 0,
    // The user has viewed the item
    Read = 1,
    // The item was received through an dorleria.receive operation
    Receive = 2
  }
}
