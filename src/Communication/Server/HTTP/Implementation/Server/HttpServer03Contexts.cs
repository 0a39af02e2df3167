/*
 * Tracks the live client contexts by ID. OnContextCreated adds each new context during dispatch.
 * UnRegisterContextEvent removes a context. Leaving Running closes and forgets every context. The
 * dictionary is locked on each access here so that GetSessions can be called from outside the
 * event loop.
 */
using Common;
using Communication.Interfaces;
using Communication.Server.HTTP.Abstract;
using System.Collections.Generic;
using System.Linq;

namespace Communication.Server.HTTP.Implementation.Server
{
    /// <summary>
    /// Implements HTTP server object management.
    /// </summary>
    // object-lifecycle management.
    public abstract class HttpServer03Contexts : HttpServer02Network, IServerSessionControl
    {
        #region Object.

        private readonly Dictionary<int, HttpContextLocal> _contexts;

        /// <summary>
        /// Reads the count without taking the lock.
        /// </summary>
        public override int ConnectionCount { get { return _contexts.Count; } }

        public HttpServer03Contexts()
        {
            _contexts = new Dictionary<int, HttpContextLocal>();
            AddHandler<UnRegisterContextEvent>(ProcessUnRegisterContext);
            return;
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while contexts are added or removed.
        /// </summary>
        public IEnumerable<object> GetSessions()
        {
            lock (_contexts)
            {
                return _contexts.Values.ToList();
            }
        }

        protected override void OnStateChanged(StateBase sold, StateBase snew)
        {
            base.OnStateChanged(sold, snew);

            // This runs after the base override, so the listener is already stopped before
            // existing contexts are closed.
            if (sold is Running)
            {
                CloseContexts();
            }

            return;
        }

        protected override void OnContextCreated(HttpContextLocal context)
        {
            // Registration must happen inside event processing, as it does when dispatch creates a
            // context.
            ValidateEventProcessing(true);
            base.OnContextCreated(context);

            // register client.
            lock (_contexts)
            {
                // Dictionary.Add throws on a duplicate ID; dispatch catches that, logs it and
                // closes the socket.
                _contexts.Add(context.ID, context);
            }

            return;
        }

        private void ProcessUnRegisterContext(UnRegisterContextEvent e)
        {
            lock (_contexts)
            {
                // Remove returns false for a context already cleared by CloseContexts, so the idle
                // trace appears only when a real removal empties the set.
                if (_contexts.Remove(e.Context.ID))
                {
                    if (_contexts.Count == 0)
                    {
                        Trace("M2075-21: HTTP server " + EndPoint + " is idle.");
                    }
                }
            }
            return;
        }
        private void CloseContexts()
        {
            ValidateEventProcessing(true);

            IEnumerable<HttpContextLocal> all;

            lock (_contexts)
            {
                // Takes a snapshot and clears it under the lock, then closes the contexts outside
                // the lock so that Close does not run while the lock is held.
                all = _contexts.Values.ToList();
                _contexts.Clear();
            }

            foreach (var context in all)
            {
                context.Close();
            }

            return;
        }
        #endregion
    }
}
