using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using Common.Logging;

namespace Common.Logging
{
    /// <summary>
    /// An instance of <see cref="LogFollower"/> that captures test logs for review.  
    /// </summary>
    public class CaptureFollower : LogFollower
    {
        readonly object _lockobj = new object();
        readonly List<ILogMessage> _messages = new List<ILogMessage>();

        /// <summary>
        /// Reads the captured log messages from the follower.
        /// </summary>
        public IEnumerable<ILogMessage> Read(int start = 0, int count = Int32.MaxValue)
        {
            // ToList runs under the lock, so callers enumerate a snapshot while other threads
            // submit. A start beyond the end yields an empty list.
            lock (_lockobj)
                return _messages.Skip(start).Take(count).ToList();
        }

        /// <summary>
        /// Submit the specified log to the follower.
        /// </summary>
        public override void Submit(ILogMessage log, LogMessageSubmitOptions options)
        {
            // Filtering happens outside the lock. Only the list change is serialized.
            if (!IsIncluded(log, options)) return;
            lock (_lockobj)
                _messages.Add(log);
        }
    }
}
