using Common;
using System;
using System.Threading.Tasks;

namespace DORLERIA.Security.Trust
{
    /// <summary>
    /// Implement a class that is used to provide 'pending' task access in the trust pivot class. A new wait task is only
    /// generated when requested, and starts a monitor search if no current information is available.
    /// </summary>
    internal class TrustPivot
    {
        private TrustPidInfo _current;
        /// <summary>
        /// Wrapped in Lazy so a monitor search starts only when Current is first read, not when the
        /// pivot is created or invalidated.
        /// </summary>
        private Lazy<TaskCompletionSource<TrustPidInfo>> _completion;

        private object SyncRoot { get; }

        public Task<TrustPidInfo> Current =>
                    _completion.Value.Task;

        public TrustPidEntry Parent { get; }

        public TrustRelation Relation { get; }

        public TrustPivot(TrustPidEntry parent, TrustRelation relation)
        {
            Parent = parent;
            SyncRoot = new object();
            Relation = relation;
            InvalidateCurrent();
        }

        protected bool Verbose =>
                    false;

        public override string ToString() =>
                    GetType().Name;

        private void Trace(bool condition, string message, params object[] data) =>
                    (condition ? Log.Create(LogSeverity.debug)
                                    .WithHeader("[{0,-30}] {1}", this, message)
                                    .WithData(data)
                              : null)?.Submit();

        private void Check(bool condition, string message = null)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? "E4516-09: trust manager check.");
            }
        }

        /// <summary>
        /// The argument is not used; each call just discards the cached completion so the next read
        /// decides again.
        /// </summary>
        private void InvalidateCurrent(TrustPidInfo info = null) =>
                    _completion = new Lazy<TaskCompletionSource<TrustPidInfo>>(ValidateCurrent);

        private TaskCompletionSource<TrustPidInfo> ValidateCurrent()
        {
            TaskCompletionSource<TrustPidInfo> result = new TaskCompletionSource<TrustPidInfo>();

            // When no info exists a search is started. Its result is stored as current, and a
            // failed search fails the task and stays cached until invalidated.
            if (_current == null)
            {
                Parent.Monitor.Search(Parent.PID, Relation).ContinueWith(t =>
                {
                    Exception ex;

                    if ((ex = t.Exception) != null)
                    {
                        result.TrySetException(ex);
                    }
                    else
                    {
                        // Stored through Add, so an Add made while the search ran with a newer
                        // time is kept.
                        Add(t.Result);

                        result.TrySetResult(t.Result);
                    } 
                });
            }
            else
            {
                result.SetResult(_current);
            }
            return result;
        }

        /// <summary>
        /// Add latest trust information. If it is not older than the current one, it replaces the current setting.
        /// </summary>
        public bool Add(TrustPidInfo info)
        {
            bool result = false;

            Trace(Verbose, $"M4518-13: pivot [{info}] add ...");

            lock (SyncRoot)
            {
                // Equal times replace the current info, so the newest Add wins a tie. The first
                // Add always succeeds because default(DateTime) is the minimum.
                if ((_current?.PublicationTime ?? default(DateTime)) <= info.PublicationTime)
                {
                    // The completion is discarded, so Current and GetCurrent see the new info
                    // as TryGetCurrent does.
                    _current = info;

                    InvalidateCurrent(info);

                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Get the current information (stored in the trust pivot object), waiting for a (monitor) search if no information is
        /// available yet.
        /// </summary>
        public async Task<TrustPidInfo> GetCurrent()
        {
            TrustPidInfo result = await Current;

            /*
                the cached entry may become invalid due to regular cache operations: an entry may be discarded. request a reload in
                this case.
             */
            if (result.Entry.WasDiscarded)
            {
                lock (SyncRoot)
                {
                    if (_current == result)
                    {
                        _current = null;
                    }
                }
                InvalidateCurrent();

                result = await Current;
            }
            return result;
        }

        /// <summary>
        /// Get the current information without waiting, or null if none is available.
        /// </summary>
        public TrustPidInfo TryGetCurrent() =>
                    _current;
    }
}
