/*
 * Drives one HTTP connection through its lifecycle as an event-driven state machine. The
 * constructor maps each event type to a handler. Handlers change state, and each state change
 * fires leave and enter hooks that start requests, stamp times and begin cleanup. A connection
 * goes from Initial to Starting, optionally through security, and then to ReadHeader; a completed
 * request moves to Executing, and an ended transaction moves to Completed. Close requests from any
 * path lead to Closing, whose cleanup queues the event that reaches Final and disposes the
 * machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Common;
using Common.Statistics;
using Common.Stateful;

using Communication.Diagnostics;
using Communication.Server.HTTP.Abstract;

namespace Communication.Server.HTTP.Implementation.Context
{
    public abstract partial class HttpContext010State : HttpContext000Abstract
    {
        public HttpContext010State()
        {
            _machine = new Machine(this);

            // Plain enum signals all arrive in ProcessEvent, which switches on the value.
            AddHandler<Event>(ProcessEvent);
            AddHandler<StartEvent>(ProcessStart);

            AddHandler<ExecuteContinueEvent>(ProcessExecuteContinue);
            AddHandler<RequestCompleteEvent>(ProcessRequestComplete);
            AddHandler<ResponseDeliveredEvent>(ProcessResponseDelivered);

            AddHandler<TransactionCompletedEvent>(ProcessTransactionCompleted);
            AddHandler<EndTransactionEvent>(ProcessEndTransaction);

            AddHandler<ExecuteCompletedEvent>(ProcessExecuteCompleted);

            AddHandler<ExecuteErrorEvent>(ProcessExecuteError);
            AddHandler<TerminalErrorEvent>(ProcessTerminalError);
            AddHandler<ErrorEvent>(ProcessError);

            AddHandler<SetCloseAfterEvent>(ProcessSetCloseAfter);
            AddHandler<CloseEvent>(ProcessClose);

            AddHandler<CleanupCompletedEvent>(ProcessCleanupCompleted);

        }

        #region Fields

        readonly Machine _machine;

        /// <summary>
        /// _tstart is stamped on entering ReadHeader and _tend on entering Completed; Duration is
        /// their difference.
        /// </summary>
        DateTime _tstart; // The time when the head is received...
        DateTime _tend;   // when the response was completed...

        /// <summary>
        /// _hiwater is set by RequestHiWater and cleared by RequestLowWater or by request
        /// completion; _closeafter is set by SetCloseAfterEvent and is not cleared in this class.
        /// </summary>
        bool _hiwater;
        bool _closeafter;

        protected int _headerPosition;

        protected StringBuilder _headerLines = new StringBuilder();

        #endregion

        #region Properties

        public override bool DisableTrace => S.DisableTrace;

        /// <summary>
        /// Example: ReadHeader entered at 10.000 s and Completed at 10.250 s gives 0.25. Before
        /// Completed is reached on a later request, _tend still holds the previous request's end.
        /// </summary>
        public override double Duration => (_tend - _tstart).TotalSeconds;

        public override DateTime StartTime => _tstart;

        internal bool IsClosing { get; private set; }

        protected override bool IsHiWater => _hiwater;

        protected override bool ShouldCloseConnection => _closeafter;

        #endregion

        /// <summary>
        /// In builds without DEBUG defined, calls to this method and the evaluation of their
        /// arguments are removed.
        /// </summary>
        [Conditional("DEBUG")]
        protected void TraceError(string format, params object[] args)
        {
            Log.Debug("[" + ToString() + "] " + format, args);
        }

        #region Operations

        protected void AddHandler<E>(Action<E> a) => _machine.AddHandler(a);

        /// <summary>
        /// Returns the same event, so callers can queue it and keep a handle in one expression, for
        /// instance to wait on a waitable event.
        /// </summary>
        protected override E QueueEvent<E>(E e)
        {
            _machine.QueueEvent(e);
            return e;
        }


        /// <summary>
        /// Example: a context of type Derived with ID 5 prints Derived(5), the prefix used in trace
        /// headers.
        /// </summary>
        public override string ToString() => GetType().Name + "(" + ID.ToString() + ")";

        protected void SetState(IoState snew) => _machine.SetState(snew);

        protected IoState State => _machine.State;


        protected override void OnEnterCompleted()
        {
            base.OnEnterCompleted();

            _tend = DateTime.UtcNow;
        }

        protected override void OnTransactionCompleted() => QueueEvent(new EndTransactionEvent());

        /// <summary>
        /// Runs on entering Closing. Completion is signalled by a queued event instead of setting
        /// Final directly, which leaves the move to Final to ProcessCleanupCompleted and CanClose.
        /// </summary>
        protected override void Cleanup()
        {
            S.UnRegister(this);

            // This does not really have any widespread logic, but can be modified by upper layers to
            // monitor closure and clean up left-over resource.

            QueueEvent(new CleanupCompletedEvent());
        }





        protected virtual void EnterWriteHeader()
        {

        }

        protected virtual void ResetPerRequestVariables()
        {
            // Cleared for each new request, so hi-water or request completion can start execution
            // again.
            _executeinitiated = false;
        }

        /// <summary>
        /// Runs on every entry to ReadHeader, for the first request and for each later one, so
        /// per-request state is reset before StartRequest.
        /// </summary>
        private void OnEnterReadHeader()
        {
            ReadState = 0;
            LineFeedPending = false;

            ResetPerRequestVariables();


            StartRequest();

            // Get the Idle timer going again while we wait for the request to complete...
            EnableIdleTimer(true);

            _tstart = DateTime.UtcNow;

            // This allows an upper layer to indicate that this context must close after its next response was sent...
            if (_mustcloseafter)
            {
                // A context marked must-close-after closes instead of reading another request, and
                // ProcessClose then moves it to Closing.
                QueueEvent(new CloseEvent("must-close-after"));
            }
            else
            {
                QueueEvent(new ReceiveStartEvent());
            }
        }


        protected void PostEvent(Event e) => QueueEvent(e);


        protected virtual void OnEnterRawMode() { }
        protected virtual void OnExitRawMode() { }

        /// <summary>
        /// Both are posted as enum events, so the flag changes are made by ProcessEvent in order
        /// with the other queued events.
        /// </summary>
        internal void ContinueReading() => PostEvent(Event.RequestLowWater);


        internal void TriggerHiWater() => PostEvent(Event.RequestHiWater);

        /// <summary>
        /// The leave hook for the old state runs before the enter hook for the new one, and each
        /// else-if chain fires at most one hook per transition.
        /// </summary>
        protected virtual void OnStateChanged(IoState sold, IoState snew)
        {
            if (sold is Executing)
            {
                OnLeaveExecute();
            }
            else if (sold is WriteContent)
            {
                LeaveWriteContent();

            } 
            else if (sold is RawMode)
            {
                OnExitRawMode();
            }

            if (snew is ReadHeader)        // transition to ReadHeader.
            {
                OnEnterReadHeader();
            }
           else if (snew is Completed)
            {
                OnEnterCompleted();
            }
            else if (snew is KeepAlive)
            {
                EnterKeepAlive();
            }
            else if (snew is WriteHeader)
            {
                EnterWriteHeader();
            }
            else if (snew is RawMode)
            {
                OnEnterRawMode();
            }
            else if (snew is Closing)
            {
                // Every close path sets Closing, so each one ends in Cleanup here.
                Cleanup();
            }
        }


        #endregion

        #region Event Handling

        /// <summary>
        /// Handles two phases. From Initial it acquires the stream and then either begins security
        /// or goes straight to ReadHeader. From SecurityEstablished, a second StartEvent moves on
        /// to ReadHeader. In any other state the event is only reported.
        /// </summary>
        private void ProcessStart(StartEvent e)
        {
            if (State is Initial)
            {
                SetState(new Starting());
                // The stream is acquired before ReadHeader is entered, so the ReadHeader hooks run
                // with the stream in place.
                AcquireIOStream();

                // A configured server certificate means the connection is secured before any
                // header is read.
                if (S.ServerCertificate != null)
                {
                    QueueEvent(new SecurityStartEvent());
                }
                else
                {
                    SetState(new ReadHeader());
                }
            }
            else if (State is SecurityEstablished)
            {
                SetState(new ReadHeader());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }


        /// <summary>
        /// Most ProcessEvent calls will drop through and go unprocessed, as generally we can be in many
        /// states and still get event indication from the service level. These events will be ignored
        /// in the normal case...
        /// </summary>
        private void ProcessEvent(Event e)
        {
            // On shutdown, we want to ignore all events except for receive completion, and get ready
            // for close... the timeout events will fall into some bucket categories...
            if (State is IShutdown)
            {
                // Enum signals, including IdleTimeout, are dropped once the context is in Closing
                // or Final.
                return;
            }

            switch (e)
            {
                case Event.RequestLowWater:
                    _hiwater = false;

                    // Receiving restarts only if the reader reports it is ready; otherwise a later
                    // low-water signal is needed.
                    if (IsReadyToReceive())
                    {
                        QueueEvent(new ReceiveStartEvent());
                    }
                    break;

                case Event.RequestHiWater:
                    // Hi-water lets execution start before the request has been fully received.
                    _hiwater = true;
                    if (!_executeinitiated)
                    {
                        PostEvent(Event.ExecuteInitiate);
                    }
                    break;

                case Event.ExecuteInitiate:
                    OnExecuteInitiate();
                    break;
                case Event.ExecuteAsyncStart:
                    OnExecuteAsyncStarted();
                    break;
                case Event.ExecuteAsyncWait:
                    OnExecuteAsyncWait();
                    break;

                case Event.IdleTimeout:
                    // A second close route beside TimeoutEvent; both end in ProcessClose.
                    QueueEvent(new CloseEvent("idle-timeout"));
                    break;

                case Event.ExecuteSchedule: break;
                case Event.ServerBusy: break;
            }
        }


        private void ProcessRequestComplete(RequestCompleteEvent e)
        {
            // The reader is marked completed before the state moves to Executing; Q is
            // null-checked.
            Q?.SetRequestReaderCompleted();

            _hiwater = false;

            // Receiving of the request is now complete, change state to Executing 
            SetState(new Executing());

            // If hi-water already started execution, completing the request only changes the
            // state.
            if (!_executeinitiated)
            {
                PostEvent(Event.ExecuteInitiate);
            }
        }

        private void ProcessExecuteContinue(ExecuteContinueEvent e)
        {
            if (!(State is IShutdown))
            {
                OnExecuteContinue();
            }
            else
            {
                // In Closing a late continue is dropped quietly; in Final it is reported.
                if (!(State is Closing))
                {
                    ReportUnhandledEvent(e);
                }
            }
        }
        private void ProcessExecuteCompleted(ExecuteCompletedEvent e)
        {
            OnExecuteCompleted();
            
        }

        private void ProcessResponseDelivered(ResponseDeliveredEvent e) => OnSendComplete();

        private void ProcessTransactionCompleted(TransactionCompletedEvent e)
        {
            // Once shutdown has begun, the transaction is reported and not completed.
            if (State is IShutdown)
            {
                ReportUnhandledEvent(e);
                return;
            }
            OnTransactionCompleted();
        }
        /// <summary>
        /// Reached when OnTransactionCompleted queues EndTransactionEvent; entering Completed
        /// stamps _tend.
        /// </summary>
        private void ProcessEndTransaction(EndTransactionEvent e) => SetState(new Completed());

 
        private void ProcessError(ErrorEvent e)
        {
            // Plain errors are only logged; they neither change state nor close the connection.
            if (ShowWarnings)
            {
                Log.Create(LogSeverity.forward).WithHeader("E2075-12: HTTP context [" + ID.ToString() + "] error in state [" + State?.ToString() + "] event [" + e.ToString() + "]:").WithExceptionData(e.Error).Submit();
            }
        }


        protected bool _executeinitiated;

        /// <summary>
        /// Special error event indicated by OnExecuteError event. This always supply an Error (Exception) object.
        /// </summary>
        /// <param name="e"></param>
        private void ProcessExecuteError(ExecuteErrorEvent e)
        {
            var ex = e.Error;
            // The translation hook may replace the exception through ref. Its return value is
            // ignored, and whatever it leaves in ex is passed on.
            OnTranslateError(ref ex);
            OnExecuteError(ex);
        }


        private void ProcessTerminalError(TerminalErrorEvent e)
        {
            if (ShowWarnings)
            {
                Log.CreateWarning().WithSeverity(ShowWarnings ? LogSeverity.warning : LogSeverity.debug).WithHeader("E2395-11: HTTP context [" + ID.ToString() + "] terminal error [" + e.Error?.GetType().Name + "] in state [" + State?.ToString() + "]:").WithExceptionData(e.Error).Submit();
            }
            // The close reason is the error event itself, so traces show e.g.
            // CloseEvent(TerminalErrorEvent(IOException)).
            QueueEvent(new CloseEvent(e));
        }

        /// <summary>
        /// Checked on each entry to ReadHeader, so the context closes instead of reading the next
        /// request.
        /// </summary>
        protected bool _mustcloseafter;
        private void ProcessSetCloseAfter(SetCloseAfterEvent e)
        {
            // Only marks the connection through ShouldCloseConnection; the close itself is not
            // started here.
            _closeafter = true;
        }

        private void ProcessClose(CloseEvent e)
        {
            // If we are already closing or are Final, then just ignore the duplicate directive...
            if (!(State is Final) && !(State is Closing))
            {
                TraceDebug(Verbose, "M4554-14: close in state [" + State?.ToString() + "] reason " + e.Reason?.ToString() + " ...");

                SetState(new Closing());
            }
        }

        private void ProcessCleanupCompleted(CleanupCompletedEvent e)
        {
            // If CanClose is false, the context stays in Closing with its machine alive, and this
            // handler does not retry.
            if (State is Closing)
            {
                // We should verify that indeed we can complete.... some responses will require
                // further processing before we can complete...
                if (CanClose)
                {
                    SetState(new Final());
                    // The machine is disposed only after the state has become Final, so the Final
                    // state-change hooks, including the timer clear in the timeout layer, have
                    // already run.
                    _machine.Dispose();
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        protected void ReportUnhandledEvent(object e)
        {
            Warning(true, "W3154-01: event [" + e?.ToString() + "] unhandled in state [" + State?.ToString() + "].");
        }

        internal int ReadState { get; set; }

        internal int WriteState { get; set; }

        internal bool LineFeedPending { get; set; }

        /// <summary>
        /// Executing also implements IShouldReceive but is not counted here; only ReadHeader,
        /// ReadContent and KeepAlive are.
        /// </summary>
        internal bool IsReadPending => State is ReadHeader || State is ReadContent || State is KeepAlive;

        internal X509Certificate2 ClientCertificate { get; set; }

        internal X509Chain CertificateChain { get; set; }

        protected void ValidateEventProcessing(bool inside)
        {
            // Example: inside = true while no event is being processed throws "must be in
            // event-processing."; inside = false during processing throws "must not be in
            // event-processing."
            if (_machine.IsProcessing != inside)
            {
                throw new InvalidOperationException("[" + this + "] must" + (inside ? "" : " not") + " be in event-processing.");
            }
        }

        protected bool IsProcessing => _machine.IsProcessing;


        #endregion
    
    }
}
