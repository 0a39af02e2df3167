/*
 * A one-shot completion signal that any number of threads can block on until a producer calls
 * Complete, optionally with an error. The ManualResetEvent is created lazily under _syncroot, only
 * when someone waits or reads Signal, and Complete sets it only if it exists, so an event no one
 * waits on never allocates a handle. Waiters are counted so that the last one to leave disposes
 * the handle and installs a fresh Lazy.
 */
using Common.Exceptions;
using System;
using System.Threading;

namespace Common
{
    public abstract class WaitableEvent
    {
        private readonly object _syncroot = new object();
        /// <summary>
        /// Replaced, not reset, after the last waiter leaves; it is read and swapped only under
        /// _syncroot.
        /// </summary>
        private Lazy<ManualResetEvent> _waithandle;
        /// <summary>
        /// Number of Wait calls currently holding the handle.
        /// </summary>
        private int _waiters;
        private bool _completed;

        public event EventHandler? OnComplete;

        protected WaitHandle Signal
        {
            get
            {
                // Because the handle is created and _completed checked under one lock, a handle
                // made after Complete still comes back already set.
                lock (_syncroot)
                {
                    ManualResetEvent waithandle = _waithandle.Value;
                    if (_completed)
                    {
                        waithandle.Set();
                    }
                    return (waithandle);
                }
            }
        }

        /// <summary>
        /// Error associated with the event.
        /// </summary>
        public Exception? Error
        {
            get;
            private set;
        }

        public bool IsCompleted
        {
            get
            {
                return (_completed);
            }
        }

        public WaitableEvent()
        {
            _waithandle = new Lazy<ManualResetEvent>(() => (new ManualResetEvent(false)));
        }

        /// <summary>
        /// Wait forever.
        /// </summary>
        public virtual WaitableEvent Wait()
        {
            WaitHandle? signal = null;

            // Refuses to block, with NonWaitableContextException, when the thread's
            // WaitableContext forbids waiting.
            if (!WaitableContext.CanWait(this))
            {
                throw (new NonWaitableContextException("E2467-19: can not wait in [" + WaitableContext.Context + "]."));
            }
            try
            {
                lock (_syncroot)
                {
                    // Taking the same lock as Complete prevents a lost wakeup: either Complete
                    // already ran and no wait happens, or the handle exists before Complete checks
                    // IsValueCreated, so it gets set.
                    if (!_completed)
                    {
                        signal = _waithandle.Value;
                        _waiters++;
                    }
                }
                if (signal != null)
                {
                    WaitableContext.BeginWait(signal, this);
                    // Blocks with no timeout, outside the lock so Complete can still take it.
                    signal.WaitOne();
                }
            }
            finally
            {
                if (signal != null)
                {
                    WaitableContext.EndWait(signal);
                }
                // The last Wait that waited disposes the handle and leaves a new one for later
                // callers, so no disposed handle is handed out.
                lock (_syncroot)
                {
                    // signal is null when the event was already complete, so those calls never
                    // touch the waiter count.
                    if (signal != null && --_waiters == 0)
                    {
                        signal.Dispose();
                        _waithandle = new Lazy<ManualResetEvent>(() => (new ManualResetEvent(false)));
                    }
                }
            }
            return (this);
        }

        /// <summary>
        /// Tell all waiters that this event has completed. Can only be called by producers.
        /// </summary>
        public virtual void Complete(Exception? error = null)
        {
            bool oncomplete = false;
            lock (_syncroot)
            {
                // A second Complete is ignored and the first error is kept.
                if (!_completed)
                {
                    this.Error = error;
                    _completed = true;
                    oncomplete = true;
                    if (_waithandle.IsValueCreated)
                    {
                        // Disposal and thread-abort errors from Set are ignored; any other
                        // exception is logged as E2124-18 and rethrown, with _completed already
                        // true.
                        try
                        {
                            _waithandle.Value.Set();
                        }
                        catch (ObjectDisposedException)
                        {
                            // ignore
                        }
                        catch (ThreadAbortException)
                        {
                            // ignore
                        }
                        catch (Exception exception)
                        {
                            Log.CreateWarning().WithHeader("E2124-18: failed to set event [" + exception.GetType().Name + "]:").WithExceptionData(exception).Submit();
                            throw (exception.PreserveStackTrace());
                        }
                    }
                }
            }
            if (oncomplete)
            {
                // Raised after the lock is released, and only by the call that changed the state.
                this.OnComplete?.Invoke(this, null!);
            }
        }

        /// <summary>
        /// Validates that there were no reported errors while waiting.
        /// </summary>
        public virtual void ValidateSuccess(string? message = null)
        {
            // With a message, the error is wrapped as the inner exception of an
            // ApplicationException; otherwise the pruned error itself is rethrown.
            lock (_syncroot)
            {
                if (this.Error != null)
                {
                    if (message != null)
                    {
                        throw (new ApplicationException(message, this.Error));
                    }
                    throw (this.Error.PruneToSignificant().PreserveStackTrace());
                }
            }
        }
    }

    public static class WaitableEventExtensions
    {
        /// <summary>
        /// Blocks until completion, then throws any completion error, returning the same event for
        /// chaining.
        /// </summary>
        public static E WaitAndValidate<E>(this E e)
            where E : WaitableEvent
        {
            e.Wait().ValidateSuccess();
            return (e);
        }
    }
}
