/*
 * Keeps log messages newest first, ignores a message that is added twice, and hands out copies of
 * the newest ones; all access goes through one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Logging
{
    public class LogMessageCollection
    {
        private readonly object _syncroot = new object();
        private readonly List<ILogMessage> _messages;
        private readonly HashSet<ILogMessage> _already;

        public LogMessageCollection()
        {
            _messages = new List<ILogMessage>();
            _already = new HashSet<ILogMessage>();
        }

        public void Insert(ILogMessage log)
        {
            // Duplicates are detected through the set's equality before the message is inserted at
            // the front.
            lock (this._syncroot)
                if (_already.Add(log))
                    _messages.Insert(0, log);
        }

        /// <summary>
        /// Copies up to maximum of the newest messages into a list while the lock is held, so
        /// callers can enumerate the result without the lock; a negative maximum gives an empty
        /// list.
        /// </summary>
        public IEnumerable<ILogMessage> Copy(long start, int maximum)
        {
            lock (this._syncroot)
                return this.Read(start, maximum).ToList();
        }

        private IEnumerable<ILogMessage> Read(long start, int maximum)
        {
            var c = this._messages.Count;

            c = Math.Min(maximum, c);
            return this._messages.Take(c);
        }
    }
}
