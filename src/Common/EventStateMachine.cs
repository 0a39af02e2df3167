using Common.Diagnostics;
using Common.Exceptions;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Common
{
    /// <summary>
    /// Event-driven state machine. Events are processed one at a time, in the order they were
    /// queued. A thread that queues into an idle machine processes the queue itself before
    /// QueueEvent returns. An event queued while another event is processed (by a handler, or by
    /// another thread) is only queued: the processing thread runs it after the events before it.
    /// </summary>
    public abstract class EventStateMachine<TEvent, TState> : IDisposable
    {
        private readonly object _syncroot = new object();
        private readonly Queue<TEvent> _queue = new Queue<TEvent>();
        private readonly Dictionary<Type, Action<TEvent>> _handlers = new Dictionary<Type, Action<TEvent>>();
        private Thread _processing;
        private TState _state;
        private bool _disposed;

        protected EventStateMachine(TState initial)
        {
            _state = initial;
        }

        public TState State
        {
            get
            {
                return (_state);
            }
        }

        /// <summary>
        /// Names the machine in its messages.
        /// </summary>
        public string DebugTag
        {
            get;
            set;
        }

        /// <summary>
        /// True only on the thread that is processing events of this machine, that is inside a
        /// handler or a hook.
        /// </summary>
        public bool IsProcessing
        {
            get
            {
                return (_processing == Thread.CurrentThread);
            }
        }

        /// <summary>
        /// Warnings of this machine: events without a handler and events queued after Dispose.
        /// </summary>
        protected virtual bool ShowWarnings
        {
            get
            {
                return (ClassTrace.IsTraceEnabled(typeof(EventStateMachineWarningsTraceFlag)));
            }
        }

        /// <summary>
        /// A state equal to the current one (by default the same object) changes nothing and runs
        /// no hooks.
        /// </summary>
        public void SetState(TState snew)
        {
            TState sold = _state;
            if (AreStatesEqual(sold, snew))
            {
                return;
            }
            OnBeforeStateChange(sold, snew);
            _state = snew;
            OnAfterStateChange(sold, snew);
        }

        /// <summary>
        /// The handler of an event is the one added for its runtime type, else for the nearest
        /// base type that has one. Adding a handler for a type again replaces the earlier one, so
        /// a subclass constructor overrides what its base registered.
        /// </summary>
        public void AddHandler<E>(Action<E> a)
        {
            lock (_handlers)
            {
                _handlers[typeof(E)] = (e) => a((E)(object)e);
            }
        }

        public void QueueEvent(TEvent e)
        {
            bool discard;
            lock (_syncroot)
            {
                discard = _disposed;
                if (!discard)
                {
                    _queue.Enqueue(e);
                    if (_processing != null)
                    {
                        return;
                    }
                    _processing = Thread.CurrentThread;
                }
            }
            if (discard)
            {
                DiscardEvent(e);
            }
            else
            {
                ProcessQueue();
            }
        }

        /// <summary>
        /// Events already queued are still processed; events queued afterwards are discarded.
        /// </summary>
        public void Dispose()
        {
            lock (_syncroot)
            {
                _disposed = true;
            }
        }

        public override string ToString()
        {
            return (DebugTag ?? GetType().Name);
        }

        protected virtual bool AreStatesEqual(TState sold, TState snew)
        {
            return (EqualityComparer<TState>.Default.Equals(sold, snew));
        }

        protected virtual void OnBeforeEventProcess(TEvent e)
        {
        }

        protected virtual void OnAfterEventProcess(TEvent e)
        {
        }

        protected virtual void OnBeforeStateChange(TState sold, TState snew)
        {
        }

        protected virtual void OnAfterStateChange(TState sold, TState snew)
        {
        }

        /// <summary>
        /// Processing ends when the queue is empty. Should an exception escape the error path of
        /// ProcessEvent (a follower or a completion handler that throws), processing is released
        /// too, so that the next QueueEvent starts it again.
        /// </summary>
        private void ProcessQueue()
        {
            bool drained = false;
            try
            {
                while (true)
                {
                    TEvent e;
                    lock (_syncroot)
                    {
                        if (_queue.Count == 0)
                        {
                            _processing = null;
                            drained = true;
                            return;
                        }
                        e = _queue.Dequeue();
                    }
                    ProcessEvent(e);
                }
            }
            finally
            {
                if (!drained)
                {
                    lock (_syncroot)
                    {
                        _processing = null;
                    }
                }
            }
        }

        /// <summary>
        /// An exception from a handler or a hook is logged and completes a waitable event with it,
        /// so its waiter is released; processing goes on with the next event.
        /// </summary>
        private void ProcessEvent(TEvent e)
        {
            try
            {
                OnBeforeEventProcess(e);
                Action<TEvent> handler = GetHandler(e.GetType());
                if (handler != null)
                {
                    handler(e);
                }
                else
                {
                    if (ShowWarnings)
                    {
                        Log.CreateWarning().WithHeader("W4035-07: [{0}] event [{1}] has no handler in state [{2}].", this, e, _state).Submit();
                    }
                    (e as WaitableEvent)?.Complete(new UnhandledEventException("E4035-10: [" + this + "] event [" + e + "] has no handler in state [" + _state + "]."));
                }
                OnAfterEventProcess(e);
            }
            catch (Exception exception)
            {
                Log.CreateWarning().WithHeader("W4035-08: [{0}] event [{1}] processing error [{2}] in state [{3}]:", this, e, exception.GetType().Name, _state).WithExceptionData(exception).Submit();
                (e as WaitableEvent)?.Complete(exception);
            }
        }

        private Action<TEvent> GetHandler(Type type)
        {
            lock (_handlers)
            {
                for (; type != null; type = type.BaseType)
                {
                    if (_handlers.TryGetValue(type, out Action<TEvent> handler))
                    {
                        return (handler);
                    }
                }
            }
            return (null);
        }

        private void DiscardEvent(TEvent e)
        {
            if (ShowWarnings)
            {
                Log.CreateWarning().WithHeader("W4035-09: [{0}] event [{1}] queued after dispose was discarded.", this, e).Submit();
            }
            (e as WaitableEvent)?.Complete(new ObjectDisposedException(ToString(), "E4035-11: [" + this + "] event [" + e + "] queued after dispose."));
        }
    }
}
