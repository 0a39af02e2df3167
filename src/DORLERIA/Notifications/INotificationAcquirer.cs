/*
 * Declares fetching notification info for a notification event.
 */
using System.Threading.Tasks;

namespace DORLERIA.Notifications {
  public interface INotificationAcquirer {
    Task<INotificationInfo[]> GetInfo(NotificationEventArgs args);
  }
}
