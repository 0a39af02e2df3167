/*
 * Maintains a per-thread stack of contexts that say whether blocking waits are allowed and record
 * which event a thread is waiting for. Constructing a context pushes it as the thread's Current,
 * and Dispose restores the previous one, so contexts are disposed on their own thread in reverse
 * order of creation. WaitableEvent.Wait calls CanWait, BeginWait and EndWait around its blocking
 * wait; subclasses customise this through the virtual hooks.
 */
using Common.Diagnostics;
using Common.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Common
{
    public class WaitableContext : IDisposable
    {
        /// <summary>
        /// Tracks all values, so Values and GetDebugString can enumerate every thread's current
        /// context; OfType drops threads whose value is null.
        /// </summary>
        private static readonly ThreadLocal<WaitableContext?> _current;
        /// <summary>
        /// The context that was Current on this thread before this one; Dispose restores it.
        /// </summary>
        private WaitableContext? _previous;
        private object? _context;
        private bool _canwait;

        public int ThreadID { get; }

        public object? EventWaiting
        {
            get;
            private set;
        }

        public object? AssociatedContext
        {
            get
            {
                return (_context);
            }
        }

        public static IEnumerable<WaitableContext> Values
        {
            get
            {
                return (_current.Values.OfType<WaitableContext>());
            }
        }

        public static object? Context
        {
            get
            {
                return (_current.Value?._context);
            }
        }

        public static WaitableContext? Current
        {
            get
            {
                return (_current.Value);
            }
        }

        public static bool IsWorker
        {
            get
            {
                return (_current.Value?.GetIsWorker() == true);
            }
        }

        static WaitableContext()
        {
            _current = new ThreadLocal<WaitableContext?>(true);
        }

        public WaitableContext(
            bool canwait = true, object? context = null)
        {
            _context = context;
            _canwait = canwait;
            // Links to the outer context before becoming Current, forming the stack that Dispose
            // unwinds.
            _previous = _current.Value;
            _current.Value = this;
            this.ThreadID = Thread.CurrentThread.ManagedThreadId;
        }

        protected static bool ShowWaiting
        {
            get
            {
                return (ClassTrace.IsTraceEnabled(typeof(WaitableContextWaiting)));
            }
        }

        public static string GetDebugString()
        {
            return (_current.Values.OfType<WaitableContext>().Select((e) => ("- " + e.ToString())).ToSeparatorList("\n")!);
        }

        /// <summary>
        /// With no context on the thread, waiting is allowed.
        /// </summary>
        public static bool CanWait(object? e)
        {
            return (Current?.CanWaitOverride(e) ?? true);
        }

        /// <summary>
        /// Signals that a waitable event has been reached from within a non-worker wait context. 
        /// </summary>
        public static void BeginWait(WaitHandle? waithandle, object e)
        {
            // Does nothing on a thread with no context; the handle argument is not used here.
            if (WaitableContext.Current != null)
            {
                WaitableContext.Current.EventWaiting = e;
                if (WaitableContext.ShowWaiting)
                {
                    Log.Create(LogSeverity.highlight).WithHeader("M2937-22: wait for event [" + e.GetType().FullName + "].").WithStackTrace().Submit();
                }
                WaitableContext.Current.BeginWait();
            }
        }

        public static void EndWait(WaitHandle waithandle)
        {
            if (WaitableContext.Current != null)
            {
                // The subclass EndWait hook runs only for a non-null handle, but EventWaiting is
                // cleared either way.
                if (waithandle != null)
                {
                    WaitableContext.Current.EndWait();
                }
                WaitableContext.Current.EventWaiting = null;
            }
        }

        /// <summary>
        /// Clears EventWaiting on the thread's Current, runs the subclass Dispose hook, then
        /// restores the previous context.
        /// </summary>
        public void Dispose()
        {
            if (WaitableContext.Current != null)
            {
                WaitableContext.Current.EventWaiting = null;
            }
            Dispose(true); 
            _current.Value = _previous;
            _previous = null;
        }

        /// <summary>
        /// Subclasses return true to mark a worker context, which IsWorker then reports.
        /// </summary>
        protected virtual bool GetIsWorker()
        {
            return (false);
        }

        protected virtual bool CanWaitOverride(object? e)
        {
            return (_canwait);
        }

        protected virtual void BeginWait()
        {
        }

        protected virtual void EndWait()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
