using System.Threading;

namespace Common.Logging
{
    public partial class HttpLogMessageForwarder
    {
        /// <summary>
        /// Stops forwarding: the forwarder goes back to Initial without a location, so queued and
        /// new messages wait until Connect is called again. While a request is under way (Connecting,
        /// Sending) or after disposal started, the event is reported as not handled.
        /// </summary>
        private void ProcessDisconnect(DisconnectEvent e)
        {
            if (!_wasdisposed && (State is Connected || State is Delay || State is Failed))
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                _timerenabled = false;
                Location = null;

                SetState(new Initial());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }
    }
}
