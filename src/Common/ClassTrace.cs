using System;
using System.Collections.Concurrent;

namespace Common
{
    /// <summary>
    /// Process-wide trace flags, keyed by type: a flag class (such as
    /// Common.Diagnostics.EventStateMachineWarningsTraceFlag) or the class that traces itself.
    /// </summary>
    public static class ClassTrace
    {
        private static readonly ConcurrentDictionary<Type, bool> _enabled = new ConcurrentDictionary<Type, bool>();

        /// <summary>
        /// True when the flag of exactly this type is on; a flag set on a base class does not count.
        /// </summary>
        public static bool IsTraceEnabled(Type flag)
        {
            return _enabled.ContainsKey(flag);
        }

        /// <summary>
        /// Turns the flag on or off; returns true when this changed it, false when it already was so.
        /// </summary>
        public static bool SetTrace(Type flag, bool enable)
        {
            return enable ? _enabled.TryAdd(flag, true) : _enabled.TryRemove(flag, out _);
        }
    }
}
