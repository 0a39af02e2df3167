using System;
using DRATAVEL.Data;


namespace DRATAVEL.Network
{
    /// <summary>
    /// Interface to a instance of a notification manager
    /// </summary>
    public interface INotificationManager : IDisposable
    {
        void RegisterReceiver(INotificationReceiver receiver);
        /// <summary>
        /// Returns the existing receiver for this user and instance, or builds one with the
        /// factory.
        /// </summary>
        INotificationReceiver AcquireReceiver(string username, string instance, Func<INotificationReceiver> factory);
        /// <summary>
        /// Pair with AcquireReceiver or RegisterReceiver so that closed receivers stop getting
        /// notifications.
        /// </summary>
        void CloseReceiver(INotificationReceiver receiver);
        void SendNotification(NotificationIndication indication);
    }
}
