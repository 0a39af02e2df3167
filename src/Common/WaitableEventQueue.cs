/*
 * A FIFO of waitable events that can be drained through a handler, completed together, or moved as
 * a whole to a new queue. Complete dequeues each event before completing it, so a failure on one
 * event is logged and the rest are still completed.
 */
using Common.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common;

    public class WaitableEventQueue<E>
        where E : WaitableEvent
    {
        private readonly Queue<E> _queue;

        public bool IsEmpty
        {
            get
            {
                return (!_queue.Any()); 
            }
        }

        public int Count
        {
            get
            {
                return (_queue.Count);
            }
        }

        public WaitableEventQueue()
        {
            _queue = new Queue<E>();
        }

        protected WaitableEventQueue(IEnumerable<E> collection)
        {
            _queue = new Queue<E>(collection);
        }

        /// <summary>
        /// Rejects null and otherwise always returns true.
        /// </summary>
        public bool Enqueue(E e)
        {
            if (e == null)
            {
                throw (new ArgumentNullException(nameof(e)));
            }
            _queue.Enqueue(e);
            return (true);
        }

        public E Dequeue()
        {
            // Throws InvalidOperationException from Queue when empty.
            return (_queue.Dequeue());
        }

        /// <summary>
        /// Loops until the queue is empty, so an event the handler puts back on this queue is
        /// handled again.
        /// </summary>
        public void Requeue(Action<E> handler)
        {
            while (_queue.Any())
            {
                handler(_queue.Dequeue());
            }
        }

        public void Complete(Exception? error = null, Action<E>? post = null)
        {
            while (_queue.Any())
            {
                var item = _queue.Dequeue();
                try
                {
                    // post runs on each event before Complete; an exception from post skips that
                    // event's Complete and is logged as W2874-03.
                    if (post != null)
                    {
                        post(item);
                    }
                    item.Complete(error);
                }
                catch (Exception exception)
                {
                    Log.CreateWarning().WithHeader("W2874-03: waitable event queue completion error [" + exception.GetType().Name + "] ignored:").WithExceptionData(exception).WithStackTrace().Submit();
                }
            }
        }

        public WaitableEventQueue<E> Detach()
        {
            // Copies the pending events into a new queue and empties this one, so later Enqueue
            // calls here do not affect the detached set.
            WaitableEventQueue<E> copy = new WaitableEventQueue<E>(_queue);
            _queue.Clear();
            return (copy);
        }
    }
