namespace Communication.Interfaces {
    /// <summary>
    /// Tracks the transmission sessions started for a dispatched message.
    /// </summary>
    public interface IMessageTransmissionMonitor {

        /// <summary>
        /// Indiciates the beginning of a transmission session.
        /// </summary>
        void StartTransmission();

        /// <summary>
        /// Waits for all the related transmission sessions to be completed and disposes all resources.
        /// </summary>
        void WaitComplete();
    }
}
