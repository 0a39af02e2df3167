using System;
using System.Web;
using System.Net.Sockets;
using Common;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Implementation.Server;

namespace Communication.Server.HTTP.Implementation.Response {
    /// <summary>
    /// represents a state machine
    /// </summary>
    public abstract class HttpResponse01State : HttpResponse00Abstract {

        /// <summary>
        /// state machine
        /// </summary>
        private readonly Machine _machine;

        /// <summary>
        /// internal trace information
        /// </summary>
        protected override StateBase State => _machine.State;

        /// <summary>
        /// do thread-safe state change (lock guarantees thread-safety)
        /// </summary>
        /// <param name="snew">new state</param>
        protected void SetState(StateBase snew) {
            // State changes share the lock used by header and cookie writers, so those checks see
            // a consistent state.
            lock (StateLock) {
                _machine.SetState(snew);
            }
        }

        /// <summary>
        /// queue event in state machine
        /// </summary>
        /// <param name="e">event argument to queue</param>
        protected override T QueueEvent<T>(T e) {
            // The same event object is returned, so a caller can wait on it or read results set by
            // its handler.
            _machine.QueueEvent(e);
            return e;
        }

        /// <summary>
        /// add handler
        /// </summary>
        protected void AddHandler<T>(Action<T> a) {
            _machine.AddHandler<T>(a);
        }

        /// <summary>
        /// make new instance
        /// </summary>
        public HttpResponse01State() {
            _machine = new Machine(this);
            // Cleanup is handled in every derived response and always ends in Final, which
            // releases resources.
            AddHandler<CleanupEvent>(ProcessCleanup);
        }

        /// <summary>
        /// use hook to react on state changes
        /// </summary>
        protected virtual void OnStateChanged(StateBase sold, StateBase snew) {
            // Entering Final triggers cleanup exactly through this hook, so overrides must call
            // the base method.
            if (snew is Final) OnCleanup();
        }

        /// <summary>
        /// handle event argument
        /// </summary>
        /// <param name="e">event argument last</param>
        private void ProcessCleanup(CleanupEvent e) {
            SetState(new Final());
        }

        /// <summary>
        /// report unhandled events
        /// </summary>
        /// <param name="e">event argument unhandled</param>
        protected void ReportUnhandledEvent(object e) {
            // Unexpected events are only logged and do not change state.
            Log.Warning("E3153-09: HTTP response [{0}] state [{1}] event [{2}] unhandled.", this, State,e);
        }

        /// <summary>
        /// internal helper to administrate event-driven state machine
        /// </summary>
        private class Machine : EventStateMachine<object,StateBase> {
            /// <summary>
            /// surrounding context object
            /// </summary>
            private readonly HttpResponse01State _parent;
            /// <summary>
            /// make new instance
            /// </summary>
            public Machine(HttpResponse01State parent) : base(new Initial()) {
                this._parent = parent;
            }

            /// <summary>
            /// handle trace events
            /// </summary>
            protected override void OnAfterStateChange(StateBase sold, StateBase snew) {
                // Tracing happens before the parent hook, so the logged transition appears even if
                // the hook throws.
                base.OnAfterStateChange(sold, snew);
                if (_parent.ShowEvents || _parent.ShowState ) {
                    Log.Pimp("[{0,-30}] state [{1,-40}] ====> [{2}].", _parent,sold, snew); 
                }
                // Derived layers react to transitions through this call, which for example rewinds
                // the buffer or starts chunked sending.
                _parent.OnStateChanged(sold,snew);
            }

            /// <summary>
            /// handle before
            /// </summary>
            protected override void OnBeforeEventProcess(object e) {
                base.OnBeforeEventProcess(e);
            }

            /// <summary>
            /// show trace events
            /// </summary>
            protected override void OnAfterEventProcess(object e) {
                base.OnAfterEventProcess(e);
                if (_parent.ShowEvents) {
                    Log.Debug("[{0,-30}] state [{1,-40}] ----- [{2}].", _parent, State, e);
                }
            }

        }

    }

} // namespace Communication.Server.HTTP.Implementation.Response
