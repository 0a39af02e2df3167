/*
 * Handler signature that receives an INotificationInfo directly, not event args.
 */
namespace DORLERIA.Notifications {
  public delegate void NotificationInfoHandler(object sender, INotificationInfo info);
}
