/*
 * Runs a list of read tasks strictly one after another and sums their byte counts. Sub-tasks are
 * added with WithTask before the start, and OnStart copies them into a queue. Each completion
 * either adds its bytes and starts the next task, or ends the whole composite with the first
 * error, leaving later tasks unstarted. An empty list completes immediately with no error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using DORLERIA.Repositories;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Segments;

using ArgumentNullException = System.ArgumentNullException;

namespace DORLERIA.Streams.IO.Read
{
    internal class RepositoryReadCompositeTask : RepositoryReadTask
    {
        /// <summary>
        /// Gets the list of this instances sub-tasks.
        /// </summary>
        /// <value>
        /// The <see cref="Tasks"/>.
        /// </value>
        protected List<RepositoryReadTask> Tasks { get; private set; }

        public RepositoryReadCompositeTask()
            : base()
        {
            Tasks = new List<RepositoryReadTask>();
        }

        /// <summary>
        /// Produces an indented tree: this type's name after depth spaces, then each child on its
        /// own line one level deeper.
        /// </summary>
        public override string ToDebugString(int depth = 0)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(new string(' ', depth) + GetType().Name);
            foreach (RepositoryReadTask task in Tasks)
            {
                builder.AppendLine();
                builder.Append(task.ToDebugString(depth + 1));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Adds the specified task.
        /// </summary>
        /// <param name="task">The task to add.</param>
        /// <returns>This instances object reference.</returns>
        /// <exception cref="System.InvalidOperationException">This component has already
        /// been started.</exception>
        public RepositoryReadCompositeTask WithTask(RepositoryReadTask task)
        {
            // A non-null queue marks the task as started, so adding a task after start fails this
            // check.
            Check(_queue == null);
            Tasks.Add(task);
            return this;
        }

        protected override void OnStart()
        {
            Check(_queue == null);
            // The queue is a copy, so Tasks still holds every sub-task for ToDebugString while the
            // queue drains.
            _queue = new Queue<RepositoryReadTask>(Tasks);
            TaskTriggerNext();
        }

        private Queue<RepositoryReadTask> _queue;

        private void TaskTriggerNext()
        {
            if (0 < _queue.Count)
            {
                RepositoryReadTask next = _queue.Dequeue();
                // The next start is chained from this child's continuation, so no two children run
                // at once.
                next.Start().ContinueWith(TaskCompleted);
            }
            else
            {
                SetComplete(null);
            }
        }

        private void TaskCompleted(Task<RepositoryReadResult> task)
        {
            if (task.Exception == null)
            {
                // Bytes accumulate across children; for example, children reading 100 and 28 bytes
                // give 128.
                Result.Bytes += task.Result.Bytes;
                TaskTriggerNext();
            }
            else
            {
                // The first faulted child ends the composite, and the remaining queued tasks are
                // never started.
                SetComplete(task.Exception);
            }
        }

        private void TasksCompleted(Task<RepositoryReadResult[]> t)
        {
            if (t.Exception == null)
            {
                Result.Bytes = t.Result.Sum(r => r.Bytes);
            }
            SetComplete(t.Exception);
        }
    }
}
