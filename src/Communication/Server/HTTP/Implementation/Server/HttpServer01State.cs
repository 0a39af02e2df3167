/*
 * Adds an event-driven state machine to the server. Derived constructors register one handler per
 * event type with AddHandler. Callers post events with QueueEvent, and handlers move the server
 * between states with SetState. Each state change is logged when the flags allow it and then
 * forwarded to OnStateChanged, which the derived layers override to start or stop the listener and
 * release waiters. Every layer shares the single machine instance.
 */
using Common;
using System;
using System.Diagnostics;

namespace Communication.Server.HTTP.Implementation.Server
{
    /// <summary>
    /// Abstract HTTP server with event-driven, state machine.
    /// </summary>
    public abstract class HttpServer01State : HttpServer00Abstract
    {
        #region Event-driven state machine.

        // machine.
        private class Machine : EventStateMachine<object, StateBase>
        {
            // parent server.
            private readonly HttpServer01State _parent;

            /// <summary>
            /// The machine begins in Initial, so the first StartEvent is accepted by the network
            /// layer.
            /// </summary>
            public Machine(HttpServer01State parent)
              : base(new Initial())
            {
                _parent = parent;
                return;
            }

            protected override void OnBeforeEventProcess(object e)
            {
                base.OnBeforeEventProcess(e);
                return;
            }

            protected override void OnAfterEventProcess(object e)
            {
                base.OnAfterEventProcess(e);

                if (_parent.ShowEvents)
                {
                    Log.Debug("[{0,-30}] state [{1,-40}] ----- [{2}]", _parent, State, e);
                }

                return;
            }

            /// <summary>
            /// Logs the transition when state or event tracing is on, then lets the server layers
            /// react through OnStateChanged.
            /// </summary>
            protected override void OnAfterStateChange(StateBase sold, StateBase snew)
            {
                base.OnAfterStateChange(sold, snew);
                if (_parent.ShowState || _parent.ShowEvents)
                {
                    Log.Debug("[{0,-30}] state [{1,-40}] ====> [{2}]", _parent, sold, snew);
                }
                _parent.OnStateChanged(sold, snew);
                return;
            }
        }
        #endregion

        #region Object.

        private readonly Machine _machine;

        #endregion

        #region Interface.

        protected virtual void OnStateChanged(StateBase sold, StateBase snew)
        { }

        protected void AddHandler<E>(Action<E> a)
        {
            _machine.AddHandler(a);
            return;
        }

        /// <summary>
        /// Returns the same event so that a caller can wait on a waitable event after posting it.
        /// </summary>
        protected E QueueEvent<E>(E e)
        {
            _machine.QueueEvent(e);
            return e;
        }

        protected void SetState(StateBase snew)
        {
            _machine.SetState(snew);
            return;
        }

        protected override StateBase State { get { return _machine.State; } }
        protected bool IsProcessing { get { return _machine.IsProcessing; } }

        #endregion

        #region Internals.

        /// <summary>
        /// The dispose handler is registered here, so every derived server handles DisposeEvent.
        /// </summary>
        public HttpServer01State()
        {
            _machine = new Machine(this);
            AddHandler<DisposeEvent>(ProcessDispose);
            return;
        }

        /// <summary>
        /// Moves to Final only once; a second dispose leaves the state unchanged and does not raise
        /// another state change.
        /// </summary>
        private void ProcessDispose(DisposeEvent e)
        {
            if (!(State is Final))
            {
                SetState(new Final());
            }
            return;
        }

        /// <summary>
        /// Logs the error as a warning and then posts it as an event, so the switch to Failed
        /// happens inside event processing rather than in the caller's frame.
        /// </summary>
        protected void QueueErrorEvent(Exception error)
        {
            Warning("W4085-02: HTTP server error [" + error.GetType().Name + "]: " + error.Message, error);
            QueueEvent(new ErrorEvent(error));
            return;
        }

        protected void ReportUnhandledEvent(object e)
        {
            Warning("W2543-04: HTTP server [" + this + "] unhandled event [" + e + "] in state [" + State + "].");

            return;
        }

        /// <summary>
        /// Throws when the caller's expectation does not match; for example,
        /// ValidateEventProcessing(true) called outside a handler throws "must be in
        /// event-processing".
        /// </summary>
        protected void ValidateEventProcessing(bool inside)
        {
            if (_machine.IsProcessing != inside)
            {
                throw new InvalidOperationException("W2643-08: [" + this + "] must" + (inside ? "" : " not") + " be in event-processing.");
            }
            return;
        }

        #endregion
    }
}
