/*
 * Runs a list of write tasks one after another and merges their results. Tasks are added with
 * WithTask before the start, and OnStart copies them into a queue. Each successful child appends
 * its segments to this task's Result and, if it produced a digest, replaces the stored one, so the
 * last non-null digest wins. The first failing child completes the composite with its exception,
 * and no later child starts. An empty list completes at once with no error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;

using ArgumentNullException = System.ArgumentNullException;

namespace DORLERIA.Streams.IO.Write
{
    internal class RepositoryWriteCompositeTask : RepositoryWriteTask
    {
        /// <summary>
        /// Gets the list of this instances sub-tasks.
        /// </summary>
        /// <value>
        /// The <see cref="Tasks"/>.
        /// </value>
        protected List<RepositoryWriteTask> Tasks { get; private set; }

        public RepositoryWriteCompositeTask()
            : base()
        {
            Tasks = new List<RepositoryWriteTask>();
        }

        /// <summary>
        /// Builds an indented tree of this type's name, with each child's debug text one level
        /// deeper.
        /// </summary>
        public override string ToDebugString(int depth = 0)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(new string(' ', depth) + GetType().Name);
            foreach (RepositoryWriteTask task in Tasks)
            {
                builder.AppendLine();
                builder.Append(task.ToDebugString(depth + 1));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Adds the specified task. Call this to construct the 
        /// tasks before calling <see cref="RepositoryWriteTask.Start"/>.
        /// </summary>
        /// <param name="argument">The <see cref="RepositoryWriteTask"/> to add.</param>
        /// <returns>This instances object reference.</returns>
        /// <exception cref="System.InvalidOperationException">This class instance has already been
        /// started.</exception>
        public RepositoryWriteCompositeTask WithTask(RepositoryWriteTask argument)
        {
            Check(_queue == null);
            Tasks.Add(argument);
            return this;
        }

        protected override void OnStart()
        {
            Check(_queue == null);
            // Copying into a queue leaves Tasks intact for debugging, and the non-null queue marks
            // the task as started for WithTask's check.
            _queue = new Queue<RepositoryWriteTask>(Tasks);
            TaskTriggerNext();
        }

        private Queue<RepositoryWriteTask> _queue;

        private void TaskTriggerNext()
        {
            if (0 < _queue.Count)
            {
                RepositoryWriteTask next = _queue.Dequeue();
                // The next child starts only from the previous one's continuation, so writes
                // happen in the order they were added and the segments keep that order.
                next.Start().ContinueWith(TaskCompleted);
            }
            else
            {
                SetComplete(null);
            }
        }

        private void TaskCompleted(Task<RepositoryWriteResult> task)
        {
            if (task.Exception == null)
            {
                // For example, children producing two and three segments leave five segments in
                // Result, in order.
                Result.Segments.AddRange(task.Result.Segments);
                if (task.Result.Digest != null)
                {
                    Result.Digest = task.Result.Digest;
                }
                TaskTriggerNext();
            }
            else
            {
                SetComplete(task.Exception);
            }
        }

        /// <summary>
        /// Combines an array of results at once: all their segments, flattened in order, plus the
        /// last non-null digest. It then completes with the array task's exception.
        /// </summary>
        private void Apply(Task<RepositoryWriteResult[]> tasks)
        {
            if (tasks.Exception == null)
            {
                Result.Segments.AddRange(tasks.Result.SelectMany(e => e.Segments).ToList());
                Result.Digest = tasks.Result
                    .Where(r => r.Digest != null)
                    .Select(r => r.Digest)
                    .LastOrDefault();
            }
            SetComplete(tasks.Exception);
        }
    }
}
