/*
 * Adds an idle timeout to the context. A timer in the server's timer service is set per context,
 * and when it elapses it queues a TimeoutEvent that closes the connection. The timer is armed with
 * the long idle timeout when reading of a request starts. It is cleared by EnableIdleTimer(false)
 * and on entering Final.
 */
namespace Communication.Server.HTTP.Implementation.Context
{
    public abstract class HttpContext020Timeouts : HttpContext010State
    {
        public HttpContext020Timeouts()
        {
            AddHandler<TimeoutEvent>(ProcessIdleTimeout);
        }

        private void ProcessIdleTimeout(TimeoutEvent e)
        {
            QueueEvent(new CloseEvent(e));
        }

        protected override void OnStateChanged(IoState sold, IoState snew)
        {
            base.OnStateChanged(sold, snew);
            if (snew is Final)
            {
                ClearContextTimer();
            }
        }

        /// <summary>
        /// Passing false clears the timer through ClearContextTimer, as does entering Final.
        /// </summary>
        protected override void EnableIdleTimer(bool enable)
        {
            // When the idle timeout is disabled, enabling does nothing and leaves any existing
            // timer untouched.
            if (enable && !DisabledConnectionIdleTimeout)
            {
                SetContextTimer(ConnectionIdleTimeoutLong);
            }
            else if (!enable)
            {
                ClearContextTimer();
            }
        }

        protected void SetContextTimer(double timeout)
        {
            TraceDebug(ShowTimers, "M4554-16: timeout " + timeout.ToString("0.000") + "s set.");

            S.Timers.SetTimeout(this, timeout, OnTimerElapsed);
        }
        protected void ClearContextTimer()
        {
            // Traces only when CancelTimeout reports that a timer was removed.
            if (S.Timers.CancelTimeout(this))
            {
                TraceDebug(ShowTimers, "M4554-16: timeout cleared.");
            }
        }

        /// <summary>
        /// Called by the timer service; it only queues an event, so the close happens during event
        /// processing.
        /// </summary>
        private void OnTimerElapsed() => QueueEvent(new TimeoutEvent());

    }
}
