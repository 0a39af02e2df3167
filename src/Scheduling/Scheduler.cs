using System;
using System.Collections.Generic;
using System.Threading;
using Common;

namespace Scheduling
{
    /// <summary>
    /// Runs work items on the thread pool; while the pool is busy, waiting items start in order of
    /// priority (Highest first), and items of equal priority in the order they were queued.
    /// </summary>
    public static class Scheduler
    {
        private static readonly PriorityQueue<Action, (Priority, long)> _queue = new PriorityQueue<Action, (Priority, long)>();
        private static long _sequence;

        public static void QueueWork(Action work, Priority priority)
        {
            lock (_queue)
            {
                _queue.Enqueue(work, (priority, _sequence++));
            }
            // One pool callback per item; each runs whichever item ranks first when it starts.
            ThreadPool.UnsafeQueueUserWorkItem(_ => RunNext(), null);
        }

        private static void RunNext()
        {
            Action work;
            lock (_queue)
            {
                if (!_queue.TryDequeue(out work, out _))
                {
                    return;
                }
            }
            try
            {
                work();
            }
            catch (Exception e)
            {
                Log.CreateWarning().WithHeader("W5311-01: scheduler: work item [" + work.Method.Name + "] failed:").WithExceptionData(e).Submit();
            }
        }
    }
}
