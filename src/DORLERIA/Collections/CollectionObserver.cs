using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Namespaces;
using Common;
using Common.Stateful;

namespace DORLERIA.Collections;

    /// <summary>
    /// Notify users that the associated object states have changed.
    /// </summary>
    public class CollectionObserver : StatefulObject
    {
        #region Definitions
        private class NotifyEvent : WaitableEventBase
        {
            public NotifyEntry Entry { get; }

            public NotifyEvent(NotifyEntry entry)
            {
                Entry = entry;
            }
        }

        public delegate Task NotificationHandler(string[] path);

        private class NotifyEntry
        {
            #region Instance fields
            private HashSet<NotificationHandler> _handlers;
            private NotifyEvent? _trigger;
            private readonly object _syncroot = new();
            #endregion

            #region Properties
            public string[] Path { get; }

            public bool IsSubscribed { get; private set; }
            #endregion

            #region Construction
            public NotifyEntry(IEnumerable<string> path)
            {
                _handlers = new();
                Path = path.ToArray();
            }

            /// <summary>
            /// Only one notification can be pending per entry: while a trigger exists this returns
            /// null, so a burst of changes causes one queued event until that event completes.
            /// </summary>
            public NotifyEvent? ReportChange()
            {
                NotifyEvent? handle;

                lock (_syncroot)
                {
                    // If we have not scheduled this event to notify subscribers.
                    if (_trigger == null)
                    {
                        handle = new(this);
                        // Completing the event clears the trigger, allowing the next change to
                        // queue a new notification.
                        handle.OnComplete += OnTriggerComplete;
                        _trigger = handle;
                    }
                    else
                    {
                        handle = null;
                    }
                }

                return handle;
            }
            #endregion

            #region Methods
            public void AddHandler(NotificationHandler? handler)
            {
                if (handler != null)
                {
                    lock (_syncroot)
                    {
                        _handlers.Add(handler);
                        IsSubscribed = true;
                    }
                }
            }

            public void RemoveHandler(NotificationHandler? handler)
            {
                if (handler != null)
                {
                    lock (_syncroot)
                    {
                        _handlers.Remove(handler);
                        // The entry stays in the tree even when its last handler is removed; only
                        // the flag changes.
                        IsSubscribed = 0 < _handlers.Count;
                    }
                }
            }

            public IEnumerable<NotificationHandler> GetHandlers()
            {
                lock (_syncroot)
                {
                    // A copy is returned so handlers can be invoked outside the lock while others
                    // subscribe or unsubscribe.
                    return _handlers.ToList();
                }
            }

            /// <summary>
            /// Whenever the task completes, clear the trigger so that
            /// we can respond to new events.
            /// </summary>
            private void OnTriggerComplete(object? sender, EventArgs e)
            {
                lock (_syncroot)
                {
                    _trigger = null;
                }
            }
            #endregion
        }
        #endregion

        #region Instance fields
        private readonly Tree<NotifyEntry> _tree;
        #endregion

        #region Properties
        public ICollectionManager Collections { get; }
        #endregion

        #region Construction
        public CollectionObserver(ICollectionManager collections)
        {
            Collections = collections;
            _tree = new();

            AddHandler<NotifyEvent>(ProcessNotify);

            Collections.CollectionChanged += OnCollectionChanged;
        }
        #endregion

        #region Event reactions
        private void OnCollectionChanged(object? sender, NamespaceEventArgs e)
        {
            // The set of subscribed entries that should 
            // be notified.
            var entries = new HashSet<NotifyEntry>();

            // Scan over each of the changes and notify
            // the owner of that change.
            lock (_tree)
            {
                // Only changes whose exact path has an entry are matched; a change beneath a
                // watched folder does not notify it through this lookup.
                e.ChangeSet.Filter(c =>
                {
                    // Do we have a subscription to this entry.
                    NotifyEntry? entry = _tree.Get(c.Path);
                    if (entry != null)
                    {
                        // Add the entry to the list of entries
                        // that should be notified.
                        entries.Add(entry);
                    }

                    // Always continue;
                    return true;
                });
            }

            // Scan over the set of entries that should be notified
            // and report the change to the proper entity.
            foreach (NotifyEntry entry in entries)
            {
                // Change reports are made after the tree lock is released, so each entry's own
                // lock is never taken while the tree lock is held.
                var task = entry.ReportChange();
                if(task != null)
                {
                    QueueEvent(task);
                }
            }
        }
        #endregion

        #region Methods
        public void SetMonitor(IEnumerable<string> path, NotificationHandler handler)
        {
            GetEntry(path, createif: true)!.AddHandler(handler);
        }

        public void ClearMonitor(IEnumerable<string> path, NotificationHandler handler)
        {
            NotifyEntry? entry = GetEntry(path, createif: false);
            if (entry != null)
            {
                entry.RemoveHandler(handler);
                if(!entry.IsSubscribed)
                {
                    Warning(true, $"W4607-09: TODO: clear observer entry {entry.Path.ToRootedPath()}.");
                }
            }
        }

        private void ProcessNotify(NotifyEvent e)
        {
            try
            {
                // Get the set of tasks that represent the various handlers that should be invoked.
                var tasks = e.Entry.GetHandlers()
                    .Select(h => h(e.Entry.Path))
                    .ToList();

                // If at least one handler is defined, we may proceed.
                if (0 < tasks.Count)
                {
                    // This event is here so that the system can ensure that
                    // the events have been serviced before responding to a subsequent event.
                    Task.WhenAll(tasks)
                        .ContinueWith(t => e.Complete(t.Exception));
                }
                else
                {
                    e.Complete(null);
                }
            }
            catch (Exception error)
            {
                // A handler that throws synchronously is logged here, and the event is completed
                // with the error.
                Warning(true, $"W4606-07: notification processing error.", error);
                e.Complete(new AggregateException(error));
            }
        }


        /// <summary>
        /// Get the entry at the supplied path.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="createif"></param>
        /// <returns></returns>
        private NotifyEntry? GetEntry(IEnumerable<string> path, bool createif)
        {
            NotifyEntry? result;

            lock (_tree)
            {
                // Retrieve the desired entry.
                if ((result = _tree.Get(path)) == null && createif)
                {
                    // Create a new entry.
                    _tree.Set(path, result = new(path));
                }
            }

            return result;
        }
        #endregion
    }
