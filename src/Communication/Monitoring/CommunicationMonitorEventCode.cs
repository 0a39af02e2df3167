/*
 * Outcome codes for communication monitoring, where only Success is zero.
 */
namespace Communication.Monitoring
{
    public enum CommunicationMonitorEventCode
    {
        Success = 0,
        ConnectionFailed = 530,
        AuthenticationFailed = 550,
    }
}
