/*
 * Adds a timer scheduler and a timeout on the server greeting. Entering ReadPrompt arms a timer
 * set to 5 on the scheduler, and leaving any state cancels that state's timer.
 */
using System;
using Common;

namespace Communication.Client.POP3.Implementation
{
    public abstract class Pop3Client05Timeouts : Pop3Client04Parameters
    {
        private readonly TimerScheduler _scheduler;

        public override TimerScheduler Scheduler => _scheduler;

        protected Pop3Client05Timeouts()
        {
            _scheduler = new TimerScheduler( );
            AddHandler<PromptTimeoutEvent>(ProcessPromptTimeout);
        }

        protected override void OnStateChanged(StateBase sold, StateBase snew)
        {
            base.OnStateChanged(sold, snew);
            // Timers are keyed by state object, so cancelling the old state's timer stops the
            // prompt timeout once the greeting moves the client on.
            Scheduler.CancelTimeout(sold);
            if (snew is ReadPrompt)
                Scheduler.SetTimeout(snew, 5, delegate { QueueEvent(new PromptTimeoutEvent( )); });
        }

        private void ProcessPromptTimeout(PromptTimeoutEvent e)
        {
            // A timer that fires after the state has moved on is reported as unhandled rather than
            // failing the client.
            if (State is ReadPrompt)
                QueueEvent(new ErrorEvent(new Exception("E2204-16: POP3 prompt timeout.")));
            else
                ReportUnhandledEvent(e);
        }

        private class PromptTimeoutEvent : Pop3ClientEvent
        {
            public PromptTimeoutEvent() { }
        }
    }
}
