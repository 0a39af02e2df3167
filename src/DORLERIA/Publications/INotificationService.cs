/*
 * Declares registering and unregistering a notification callback for an anchor key; both calls
 * take the same key and callback pair.
 */
using DORLERIA.Notifications;
using DORLERIA.Repositories.Data;
using System;
using System.Threading.Tasks;

namespace DORLERIA.Publications {
  public interface INotificationService : IDisposable {
    Task RegisterListener(byte[] anchorkey, NotificationEventHandler callback);
    void UnRegisterListener(byte[] anchorkey, NotificationEventHandler callback);
  }
}
