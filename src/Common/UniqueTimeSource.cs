using System;
using System.Diagnostics;

namespace Common
{
    /// <summary>
    /// UTC time stamps that never repeat within the process: each call returns a later value than
    /// the one before, one tick later when the clock has not moved on.
    /// </summary>
    public static class UniqueTimeSource
    {
        private static readonly object _lockobj = new object();
        private static DateTime _last;

        /// <summary>
        /// The start of the process (UTC); log followers print message times relative to it.
        /// </summary>
        public static DateTime StartTime { get; } = Process.GetCurrentProcess().StartTime.ToUniversalTime();

        public static DateTime GetUniqueTime()
        {
            lock (_lockobj)
            {
                var now = DateTime.UtcNow;
                _last = now > _last ? now : _last.AddTicks(1);
                return _last;
            }
        }
    }
}
