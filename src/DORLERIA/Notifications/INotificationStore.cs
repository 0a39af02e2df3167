/*
 * Declares an async notification store: update a notification, set receipt status by kind and
 * instance, and read with string filters that default to null.
 */
using DORLERIA.Repositories.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORLERIA.Notifications {
  public interface INotificationStore {
    Task<INotificationInfo> Update(INotificationInfo info);
    Task<bool> SetReceiptStatus(string kind, string instance, NotificationReceiptStatus status);
    Task<INotificationInfo[]> ReadNotifications(IReadOnlyDictionary<string, string> filters = null);
  }
}
