namespace DRATAVEL.Network
{
    /// <summary>
    /// Port of notification delivery
    /// </summary>
    public interface INotificationReceiver
    {
        /// <summary>
        /// The indenity of the user receiving the notifications
        /// </summary>
        string UserName { get; }
        /// <summary>
        /// Separates several receivers belonging to the same user.
        /// </summary>
        string Instance { get; }
        /// <summary>
        /// Passes only the anchor key; the receiver fetches the details itself.
        /// </summary>
        void ForwardNotification(byte[] anchorkey);
    }
}
