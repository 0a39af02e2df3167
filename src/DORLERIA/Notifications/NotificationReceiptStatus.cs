/*
 * Receipt states: Unseen is the zero default, Received is 10.
 */
namespace DORLERIA.Notifications {
  public enum NotificationReceiptStatus : int {
    Unseen = 0,
    Received = 10,
  }
}
