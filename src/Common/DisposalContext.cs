using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Common
{
    /// <summary>
    /// Collects objects and disposes them together, the last added first. A thread-safe context is
    /// a bag that any thread may fill. Any other context is scoped to the thread that creates it:
    /// it is Current there until it is disposed, so code below it can hand over objects it creates
    /// (keys, streams) without knowing the owner.
    /// </summary>
    public class DisposalContext : IDisposable
    {
        [ThreadStatic]
        private static DisposalContext _current;

        private readonly object _syncroot = new object();
        private readonly List<object> _items = new List<object>();
        private readonly bool _isdebug;
        private readonly DisposalContext _previous;
        private bool _isscope;

        /// <summary>
        /// The innermost scoped context of this thread, or null.
        /// </summary>
        public static DisposalContext Current
        {
            get
            {
                return (_current);
            }
        }

        public static bool HasCurrent
        {
            get
            {
                return (_current != null);
            }
        }

        /// <summary>
        /// With isdebug, disposing logs the objects disposed. includeinterface is accepted for its
        /// callers; every object added is disposed when it implements IDisposable.
        /// </summary>
        public DisposalContext(bool threadsafe = false, bool isdebug = false, bool includeinterface = false)
        {
            _isdebug = isdebug;
            if (!threadsafe)
            {
                _previous = _current;
                _current = this;
                _isscope = true;
            }
        }

        public int NumberOfObjects
        {
            get
            {
                lock (_syncroot)
                {
                    return (_items.Count);
                }
            }
        }

        public IEnumerable<object> Items
        {
            get
            {
                lock (_syncroot)
                {
                    return (_items.ToList());
                }
            }
        }

        /// <summary>
        /// Objects that do not implement IDisposable are kept and skipped at disposal.
        /// </summary>
        public void AddDisposal(object item)
        {
            lock (_syncroot)
            {
                _items.Add(item);
            }
        }

        /// <summary>
        /// Adds each element; the collection itself is not kept.
        /// </summary>
        public void AddDisposal(IEnumerable items)
        {
            lock (_syncroot)
            {
                _items.AddRange(items.Cast<object>());
            }
        }

        /// <summary>
        /// An object whose Dispose throws is logged and the rest are still disposed. The context
        /// can be filled again afterwards.
        /// </summary>
        public void Dispose()
        {
            if (_isscope && _current == this)
            {
                _current = _previous;
                _isscope = false;
            }
            List<object> items;
            lock (_syncroot)
            {
                items = new List<object>(_items);
                _items.Clear();
            }
            items.Reverse();
            if (_isdebug && 0 < items.Count)
            {
                Log.CreateDebug().WithHeader("M5183-02: disposal context disposes {0} object(s):", items.Count).WithData(items.ToArray()).Submit();
            }
            foreach (var item in items.OfType<IDisposable>())
            {
                try
                {
                    item.Dispose();
                }
                catch (Exception exception)
                {
                    Log.CreateWarning().WithHeader("W5183-01: disposal of [{0}] failed [{1}]:", item, exception.GetType().Name).WithExceptionData(exception).Submit();
                }
            }
        }
    }
}
