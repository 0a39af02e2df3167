/*
 * Disposable listener raising AnchorAttachment notifications and a Closed event; the delegate
 * carries CubeNotificationEventArgs.
 */
using System;
using DRATAVEL.Data;


namespace DRATAVEL.Network
{
    public delegate void CubeNotificationEventHandler(object sender, CubeNotificationEventArgs args);

    public interface INotificationListener : IDisposable
    {
        event CubeNotificationEventHandler AnchorAttachment;
        event EventHandler Closed;
    }
}
