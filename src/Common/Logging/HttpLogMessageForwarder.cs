/*
 * Forwards log messages to a remote HTTP service through one event-driven state machine: public
 * calls and finished requests become events queued on the base StatefulObject, and each is handled
 * by a Process method that checks State. Submit appends to a shared queue, and the first message
 * into an empty queue schedules work. From Initial the forwarder connects by requesting the
 * "setup" path, then waits in Delay for a 500 ms timer before Sending posts the queue in batches
 * of at most 64. A request failure moves it to Failed, which retries the connection after 5
 * seconds. Dispose flags the instance, lets pending messages flush, and runs Cleanup through
 * Disposing to Final, except from Initial or Failed, which go straight to Final.
 */
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;

namespace Common.Logging
{
    /// <summary>
    /// This ILogFollower will post log messages to a remote RESTful LOG service via HTTPS.
    /// The service URL needs to be specified upon construction or it can be set later using "Connect".
    ///
    /// While attempting to connect, samples will be saved and submitted after the connection has been established.
    ///
    /// If the connection to the server fails, a new connection attempt is made after a delay.
    /// </summary>
    public partial class HttpLogMessageForwarder : StatefulObject, ILogFollower
    {
        /// <summary>
        /// Messages waiting to be posted, oldest first. Submit appends from caller threads while
        /// handlers read and trim the list, so changes happen under a lock on the list itself. A
        /// send always takes from the front, so removing the sent count from index 0 removes
        /// exactly the posted messages.
        /// </summary>
        private readonly List<ILogMessage> _submitqueue;
        /// <summary>
        /// One-shot timer: EnableTimer arms it with no period, and each expiry only queues a
        /// TimerEvent, so the resulting state change is handled like every other event.
        /// </summary>
        private readonly Timer _timer;
        /// <summary>
        /// Holds dispose requests until Cleanup completes this queue; a DisposeEvent that is not
        /// enqueued here is completed at once by ProcessDispose.
        /// </summary>
        private readonly WaitableEventQueue<DisposeEvent> _disposewaiters;
        /// <summary>
        /// True while the timer is armed; ProcessTimer clears it, and entering Delay checks it so a
        /// wait already running is not restarted.
        /// </summary>
        private bool _timerenabled;
        /// <summary>
        /// Set once by the first DisposeEvent outside Initial, Failed and Final. After that, Submit
        /// drops new messages, and states that would become Connected go to Disposing instead.
        /// </summary>
        private bool _wasdisposed;

        public string Location { get; private set; }

        protected LogMessageBinarySerializer Serializer { get; }

        public HttpLogMessageForwarder()
        {
            Serializer = new LogMessageBinarySerializer();

            _submitqueue = new List<ILogMessage>();
            _timer = new Timer(e => QueueEvent(new TimerEvent()));
            _disposewaiters = new WaitableEventQueue<DisposeEvent>();

            AddHandler<ConnectEvent>(ProcessConnect);
            AddHandler<SubmitScheduleEvent>(ProcessSubmitSchedule);
            AddHandler<SubmitResultEvent>(ProcessSubmitResult);
            AddHandler<SubmitTriggerEvent>(ProcessSubmitTrigger);
            AddHandler<DisconnectEvent>(ProcessDisconnect);
            AddHandler<DiscoverResultEvent>(ProcessDiscoverResult);
            AddHandler<DiscoverSetupEvent>(ProcessDiscoverSetup);
            AddHandler<TimerEvent>(ProcessTimer);
            AddHandler<ErrorEvent>(ProcessError);
            AddHandler<ProcessExitEvent>(ProcessExit);
            AddHandler<DisposeEvent>(ProcessDispose);
            AddHandler<CleanupCompletedEvent>(ProcessCleanupCompleted);
        }

        /// <summary>
        /// Only stores the URL; nothing connects until the first submitted message schedules work
        /// from Initial.
        /// </summary>
        public HttpLogMessageForwarder(string url)
            : this()
        {
            Location = url;
        }


        protected override bool ShowEvents => true;

        protected override bool ShowState => false;

        protected virtual bool ShowIO => false;

        /// <summary>
        /// Calls are omitted from builds that don't define VERBOSE, and even then they print only
        /// when a derived class turns ShowIO on.
        /// </summary>
        [Conditional("VERBOSE")]
        protected void TraceIO(string message, params object[] data)
        {
            Trace(ShowIO, message, data);
        }

        protected override void SubmitLog(ILogMessageTemplate log)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // Queues a DisposeEvent and blocks until it completes; when the event is held in
            // _disposewaiters, that is after Cleanup has completed that queue.
            if (!IsProcessing)
            {
                QueueEvent(new DisposeEvent()).Wait();
            }
            else
            {
                // While IsProcessing is true, nothing is disposed and only a warning is traced.
                Warning(true, $"W4507-10: cannot dispose while processing.");
            }
        }

        /// <summary>
        /// Runs on entering Disposing. It stops the timer, completes the dispose-waiter queue, then
        /// queues the event that moves the state to Final.
        /// </summary>
        private void Cleanup()
        {
            _timer.Dispose();
            _disposewaiters.Complete();

            QueueEvent(new CleanupCompletedEvent());
        }

        /// <summary>
        /// Entering a state starts that state's work, either by queueing the next event or by
        /// arming the timer, so handlers only change state and never start requests directly.
        /// </summary>
        protected override void OnEnterState(StatefulObject.StateBase snew)
        {
            base.OnEnterState(snew);

            if (snew is Connecting)
            {
                QueueEvent(new DiscoverSetupEvent());
            }
            else if (snew is Delay)
            {
                if (!_timerenabled)
                {
                    // Messages submitted during these 500 ms go out in the same batch; the guard
                    // keeps a running wait from being pushed back.
                    EnableTimer(500);
                }
            }
            else if (snew is Sending)
            {
                QueueEvent(new SubmitTriggerEvent());
            }
            else if (snew is Failed)
            {
                // Retry pause after an error; unlike Delay, this always rearms the timer.
                EnableTimer(5000);
            }
            else if (snew is Disposing)
            {
                Cleanup();
            }
        }

        private class Connecting : StateBase
        {
            /// <summary>
            /// True when reconnecting from Failed. A failed retry is then not logged again, and a
            /// successful one logs a recovery message.
            /// </summary>
            public bool WasFailed { get; }

            public Connecting(bool wasfailed)
            {
                WasFailed = wasfailed;
            }
        }

        private class Connected : StateBase
        {
            public Connected()
            {
            }
        }

        private class Delay : StateBase
        {
            public Delay()
            {
            }
        }

        private class Sending : StateBase
        {
            public Sending()
            {
            }
        }

        private class Failed : StateBase
        {
            public Failed()
            {
            }
        }

        private class Disposing : StateBase
        {
            public Disposing()
            {
            }
        }


        private class ConnectEvent : WaitableEventBase
        {
            public string URI { get; }

            public ConnectEvent(string uri)
            {
                URI = uri;
            }
        }

        private class DiscoverSetupEvent : EventBase
        {
            public DiscoverSetupEvent()
            {
            }
        }

        private class DiscoverResultEvent : EventBase
        {
            public DiscoverResultEvent()
            {
            }
        }

        private class TimerEvent : EventBase
        {
            public TimerEvent()
            {
            }
        }

        private class SubmitScheduleEvent : EventBase
        {
            public SubmitScheduleEvent()
            {
            }
        }

        private class SubmitTriggerEvent : EventBase
        {
            public SubmitTriggerEvent()
            {
            }
        }

        private class SubmitResultEvent : EventBase
        {
            public int NumberOfMessages { get; }

            public SubmitResultEvent(int count)
            {
                NumberOfMessages = count;
            }
        }

        private class DisconnectEvent : EventBase
        {
            public DisconnectEvent()
            {
            }
        }

        private class ProcessExitEvent : EventBase
        {
            public ProcessExitEvent()
            {
            }
        }

        private class ErrorEvent : EventBase
        {
            public Exception Error { get; }

            public ErrorEvent(Exception error)
            {
                Error = error;
            }
        }

        private class DisposeEvent : WaitableEventBase
        {
            public DisposeEvent()
            {
            }
        }

        private class CleanupCompletedEvent : EventBase
        {
            public CleanupCompletedEvent()
            {
            }
        }

        /// <summary>
        /// Accepted only in Initial, where it stores the URL and starts connecting; in that case
        /// the event is not completed here. Otherwise the event is completed with the caught
        /// exception, or with null when the state rejected it.
        /// </summary>
        private void ProcessConnect(ConnectEvent e)
        {
            var start = false;
            Exception error = null;

            try
            {
                if (State is Initial)
                {
                    Location = e.URI;
                    SetState(new Connecting(false));
                    start = true;
                }
                else
                {
                    ReportUnhandledEvent(e);
                }
            }
            catch (Exception exception)
            {
                error = exception;
            }

            if (!start)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// Any response from the setup path counts as success; the response is disposed at once,
        /// and only an exception matters.
        /// </summary>
        private async Task SendDiscoverRequest()
        {
            (await CreateRequest("setup").GetResponseAsync()).Dispose();
        }

        private void ProcessDiscoverSetup(DiscoverSetupEvent e)
        {
            if (State is Connecting)
            {
                TraceIO($"Event [{nameof(DiscoverSetupEvent)}] - start [Connecting].");

                // The request runs outside the handler, and the continuation feeds its outcome
                // back as an event, so State is changed only by handlers. A fault yields an
                // ErrorEvent carrying the task's AggregateException.
                SendDiscoverRequest().ContinueWith(t =>
                {
                    var error = t.Exception;

                    if (error != null)
                    {
                        QueueEvent(new ErrorEvent(error));
                    }
                    else
                    {
                        QueueEvent(new DiscoverResultEvent());
                    }
                });
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessDiscoverResult(DiscoverResultEvent e)
        {
            if (State is Connecting state)
            {
                TraceIO($"Event [{nameof(DiscoverResultEvent)}] - end [Connecting].");

                if (state.WasFailed)
                {
                    Log.Create(LogSeverity.success).WithHeader($"M4496-02: HLF connection to {Location} recovered.").Submit();
                }

                // Messages queued while connecting go out after the normal delay. With an empty
                // queue the forwarder waits for the next Submit, or finishes disposal if it has started.
                if (_submitqueue.Count == 0)
                {
                    if (!_wasdisposed)
                    {
                        SetState(new Connected());
                    }
                    else
                    {
                        SetState(new Disposing());
                    }
                }
                else
                {
                    SetState(new Delay());
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Queued only by the first message into an empty queue. In Initial it starts connecting
        /// only when a URL is known; otherwise the message waits for Connect. In Connecting or
        /// Delay, the pending work already covers the new message.
        /// </summary>
        private void ProcessSubmitSchedule(SubmitScheduleEvent e)
        {
            if (State is Initial)
            {
                if (Location != null)
                {
                    SetState(new Connecting(false));
                }
            }
            else if (State is Connected)
            {
                SetState(new Delay());
            }
            else if (!(State is Connecting || State is Delay))
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Posts up to 64 of the oldest queued messages as one binary body and returns how many it
        /// sent. The batch is copied under the lock so Submit can keep appending during the
        /// request. For example, 150 queued messages go out as three posts of 64, 64 and 22.
        /// </summary>
        private async Task<int> SendSubmitRequest()
        {
            List<ILogMessage> messagestosubmit;

            lock (_submitqueue)
            {
                messagestosubmit = _submitqueue.Take(64).ToList();
            }

            var d = new MemoryStream();

            Serializer.SerializeToStream(d, messagestosubmit);

            d.Position = 0;

            var req = CreateRequest("submit");

            req.Method = "POST";
            req.ContentType = "x-application/r4285-03";

            // The body is written synchronously before the response is awaited.
            using (var s = req.GetRequestStream())
            {
                d.CopyTo(s);
            }

            try
            {
                (await req.GetResponseAsync()).Dispose();
            }
            catch (WebException x)
            {
                throw x.PreserveStackTrace();
            }

            return messagestosubmit.Count;
        }

        /// <summary>
        /// In any other state the trigger is ignored without a report.
        /// </summary>
        private void ProcessSubmitTrigger(SubmitTriggerEvent e)
        {
            if (State is Sending)
            {
                TraceIO($"Event [{nameof(SubmitTriggerEvent)}] - start [Sending].");

                SendSubmitRequest().ContinueWith(t =>
                {
                    var error = t.Exception;

                    if (error != null)
                    {
                        QueueEvent(new ErrorEvent(error));
                    }
                    else
                    {
                        QueueEvent(new SubmitResultEvent(t.Result));
                    }
                });
            }
        }

        private void ProcessSubmitResult(SubmitResultEvent e)
        {
            if (State is Sending)
            {
                TraceIO($"Event [{nameof(SubmitResultEvent)}] - end [Sending].");

                lock (_submitqueue)
                {
                    // Removes exactly the batch just posted. Messages added during the request
                    // stay queued and trigger another post at once, without a new Delay.
                    _submitqueue.RemoveRange(0, e.NumberOfMessages);

                    if (0 < _submitqueue.Count)
                    {
                        QueueEvent(new SubmitTriggerEvent());
                    }
                    else
                    {
                        if (!_wasdisposed)
                        {
                            SetState(new Connected());
                        }
                        else
                        {
                            SetState(new Disposing());
                        }
                    }
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessTimer(TimerEvent e)
        {
            // Clearing the flag first lets a later Delay arm the timer again.
            _timerenabled = false;

            if (State is Delay)
            {
                SetState(new Sending());
            }
            else if (State is Failed)
            {
                SetState(new Connecting(true));
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessError(ErrorEvent e)
        {
            // An ErrorEvent arriving while already Failed is ignored, so the running retry wait is
            // not restarted.
            if (!(State is Failed))
            {
                var error = e.Error?.PruneToSignificant();

                // Errors from a retry after a failure are not logged again, so an unreachable
                // server is logged once rather than every 5 seconds.
                if (!(State is Connecting state && state.WasFailed))
                {
                    Log.CreateError().WithHeader($"E4284-22: HLF error in state [{State}]: {error.Message}").WithExceptionData(error).Submit();
                }

                SetState(new Failed());
            }
        }

        /// <summary>
        /// On process exit, a pending Delay is cut short so queued messages are posted at once;
        /// other states are left as they are.
        /// </summary>
        private void ProcessExit(ProcessExitEvent e)
        {
            if (State is Delay)
            {
                SetState(new Sending());
            }
        }

        /// <summary>
        /// Initial and Failed go straight to Final, leaving any queued messages unsent. In other
        /// states the forwarder is flagged, a Delay is cut short to send now, and the event is held
        /// for Cleanup. Connected moves to Disposing directly, while Connecting and Sending choose
        /// Disposing instead of Connected once their work ends.
        /// </summary>
        private void ProcessDispose(DisposeEvent e)
        {
            var wasqueued = false;

            if (State is Initial || State is Failed)
            {
                SetState(new Final());
            }
            else if (State is Final)
            {
                ReportUnhandledEvent(e);
            }
            else
            {
                if (!_wasdisposed)
                {
                    _wasdisposed = true;

                    if (State is Delay)
                    {
                        SetState(new Sending());
                    }
                }

                // The result of Enqueue decides whether the event is completed below; a held event
                // is completed only through _disposewaiters.
                wasqueued = _disposewaiters.Enqueue(e);

                if (State is Connected)
                {
                    SetState(new Disposing());
                }
            }

            if (!wasqueued)
            {
                e.Complete(null);
            }
        }

        private void ProcessCleanupCompleted(CleanupCompletedEvent e)
        {
            if (State is Disposing)
            {
                SetState(new Final());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Takes effect only from Initial; other states report the event as unhandled.
        /// </summary>
        public void Connect(string url)
        {
            QueueEvent(new ConnectEvent(url));
        }

        public void Disconnect()
        {
            QueueEvent(new DisconnectEvent());
        }

        /// <summary>
        /// Messages are dropped without error once disposal has started. Only the message that
        /// makes the queue non-empty schedules work; later ones join the queue and go out with the
        /// pending send.
        /// </summary>
        public void Submit(ILogMessage log, LogMessageSubmitOptions options)
        {
            if (log == null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            if (!_wasdisposed)
            {
                lock (_submitqueue)
                {
                    _submitqueue.Add(log);

                    if (_submitqueue.Count == 1)
                    {
                        QueueEvent(new SubmitScheduleEvent());
                    }
                }
            }
        }

        /// <summary>
        /// Arms a single expiry after timems milliseconds; a later call replaces any pending one.
        /// </summary>
        private void EnableTimer(int timems)
        {
            _timerenabled = true;
            _timer.Change(timems, Timeout.Infinite);
        }

        /// <summary>
        /// Builds a request for Location joined with the given path, with the certificate callback
        /// and pre-authentication set on each request.
        /// </summary>
        private HttpWebRequest CreateRequest(string relativepath = null)
        {
            var r = WebRequest.CreateHttp(UriConverter.Combine(Location, relativepath));
            {
                r.ServerCertificateValidationCallback = CheckCert;
                r.PreAuthenticate = true;
            }
            return r;
        }

        /// <summary>
        /// Traces every certificate check, with the subject name when one is available, and accepts
        /// the certificate only when validation reported no policy errors.
        /// </summary>
        private bool CheckCert(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (certificate is X509Certificate2 cert)
            {
                Trace(true, $"M4295-02: LOG certificate {cert.SubjectName.Name} check suppressed ({sslPolicyErrors}).");
            }
            else
            {
                Trace(true, $"M4285-22: LOG check cert suppressed ({sslPolicyErrors}).");
            }

            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
