/*
 * Handler signature for events carrying NotificationEventArgs.
 */
namespace DORLERIA.Notifications {
  public delegate void NotificationEventHandler(object sender, NotificationEventArgs args);
}
