/*
 * Event handler signature for communication monitor events.
 */
namespace Communication.Monitoring
{
    public delegate void CommunicationMonitorEventHandler(object sender, CommunicationMonitorEventArgs args);
}
