using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Common
{
    // Timeout scheduler
    public sealed class TimerScheduler : IDisposable
    {
        /// <summary>
        /// Lazy's default mode builds the shared instance once, even if the first calls to Instance
        /// race.
        /// </summary>
        private static readonly Lazy<TimerScheduler> _instance = new Lazy<TimerScheduler>(() => new TimerScheduler());

        public static TimerScheduler Instance { get { return _instance.Value; } }

        private readonly object _syncroot = new object();
        /// <summary>
        /// Pending actions keyed by due time in UTC ticks; the sorted order puts the earliest due
        /// action first, and keys must stay unique.
        /// </summary>
        private readonly SortedList<long, Action> _actions;
        /// <summary>
        /// Caller key to the tick key of its pending action, so each key holds at most one pending
        /// action.
        /// </summary>
        private readonly Dictionary<object, long> _map;
        private readonly Timer _timer;
        private bool _wasdisposed = false;

        public TimerScheduler()
        {
            _actions = new SortedList<long, Action>();
            _map = new Dictionary<object, long>();
            _timer = new Timer(OnTimeout);
        } // constructor

        public void Dispose()
        {
            _wasdisposed = true;
            _timer?.Dispose();
            _actions.Clear();
            _map.Clear();
            GC.SuppressFinalize(this);
        } // method Dispose

        public void SetTimeout(
            object key,
            double timeout, // in seconds
            Action action
        )
        {
            // After Dispose, new timeouts are ignored silently.
            if (_wasdisposed)
            {
                return;
            } // if ...

            // Example: a timeout of 1.5 seconds puts the due time 15,000,000 ticks after now.
            var ticks = DateTime.UtcNow.AddSeconds(timeout).Ticks;

            lock (_syncroot)
            {
                // Setting a key that is already pending replaces its earlier action.
                if (_map.TryGetValue(key, out long oldTicks))
                {
                    _actions.Remove(oldTicks);
                    _map.Remove(key);
                } // if ...

                // Two actions due on the same tick would collide as SortedList keys; moving the
                // later one on by one tick (100 ns) keeps both, in call order.
                while (_actions.ContainsKey(ticks))
                {
                    ++ticks;
                } // while ...

                _actions.Add(ticks, action);
                _map.Add(key, ticks);

                SetTimer();
            } // lock
        } // method SetTimeout

        public bool CancelTimeout(object key)
        {
            bool haskey = false;
            lock (_syncroot)
            {
                // A null key returns false instead of reaching the dictionary.
                if ((null != key) && _map.TryGetValue(key, out long oldTicks))
                {
                    _actions.Remove(oldTicks);
                    _map.Remove(key);
                    haskey = true;
                } // if ...
            } // lock

            return haskey;
        } // method CancelTimeout

        /// <summary>
        /// Callers hold _syncroot.
        /// </summary>
        private void SetTimer()
        {
            if (_actions.Any())
            {
                // Change the timer to timeout when the first action is ready to invoke.
                var nextticks = _actions.First().Key - DateTime.UtcNow.Ticks;
                // An overdue first action gets a due time of zero, so the timer fires at once.
                if (nextticks < 0)
                {
                    nextticks = 0;
                } // if ...

                // One-shot timer, re-armed on every change; for example, 25,000 ticks gives a due
                // time of 2 ms.
                _timer.Change((int)(nextticks / TimeSpan.TicksPerMillisecond), Timeout.Infinite);
            }
            else
            {
                // Stop invoking the timeout for now
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            } // if ...
        } // method SetTimer

        private void OnTimeout(object state)
        {
            // Here, I invoke the actions without locking the SortedList, so that more 
            // actions can be added in the middle of invoking actions.  However, this 
            // results in a subtle change in the algorithm:  If an action is added with
            // a ticks value in the past, it will be invoked immediately when added.
            // As such, the order of invoking actions is NOT guaranteed.

            var actions = new List<Action>();
            lock (_syncroot)
            {
                // Only actions already due are taken, earliest first; the loop stops at the first
                // one still in the future.
                while (_actions.Any())
                {
                    var first = _actions.First();
                    if (first.Key > DateTime.UtcNow.Ticks)
                    {
                        break;
                    } // if ...

                    _actions.Remove(first.Key);
                    foreach (var firedKey in _map.Where(kv => kv.Value == first.Key).Select(kv => kv.Key).ToList())
                    {
                        _map.Remove(firedKey);
                    } // foreach ...
                    actions.Add(first.Value);
                } // while ...

                // Re-arm for the next pending action before running the collected ones.
                SetTimer();
            } // lock

            foreach (var action in actions)
            {
                // An exception from one action is swallowed so the remaining actions still run and
                // nothing escapes the timer callback.
                try
                {
                    action.Invoke();
                }
                catch (Exception)
                {
                } // trycatch
            } // foreach ...
        } // method OnTimeout
    } // class TimerScheduler
} // namespace Common
