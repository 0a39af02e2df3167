/*
 * Keeps lock entries in a tree addressed by path segments, plus a dictionary of currently held
 * handles addressed by token, and guards each collection by locking on that collection itself.
 * GetEntry finds an entry for a path and creates it on demand. SetDeleted and Remove clear entries
 * from the tree. ReportLock records or forgets a handle. A one-second repeating timer takes a
 * snapshot of all entries and calls OnTick on each one. Disposing stops the timer before the base
 * class is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

using DORLERIA.Diagnostics;
using Common;
using Common.Stateful;

namespace DORLERIA.Collections
{
    internal class LockManager : StatefulObject, IDisposable
    {
        private readonly Tree<Locking.LockEntry> _tree;
        private readonly System.Timers.Timer _timer;
        private readonly Dictionary<string, Locking.LockHandle> _activehandles;
        public ICollectionManager Collections { get; }
        public LockManager(ICollectionManager collections) : base()
        {
            this.Collections = collections ?? throw new ArgumentNullException(nameof(collections));
            this._tree = new Tree<Locking.LockEntry>();
            // The interval is in milliseconds and AutoReset makes the ticks repeat.
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so OnTick can run at the
            // same time as other callers. A tick that runs longer than a second can also overlap
            // the next tick.
            this._timer = new System.Timers.Timer(1000);
            this._activehandles = new Dictionary<string, Locking.LockHandle>();
            _timer.Elapsed += OnTick;
            _timer.AutoReset = true;
            _timer.Start();
        }

        protected override bool ShowEvents => true;

        protected override void Dispose(bool disposing)
        {
            _timer.Stop();
            _timer.Dispose();
            base.Dispose(disposing);
        }

        public ILockEntry GetEntry(IEnumerable<string> path, bool createif)
        {
            Locking.LockEntry lockEntry = null;
            lock (_tree)
            {
                // When createif is false, a missing path returns null. Because the entry is
                // created under the tree lock, two callers asking for the same path get the same
                // entry.
                if ((lockEntry = _tree.Get(path)) == null && createif)
                {
                    lockEntry = new Locking.LockEntry(this, path);
                    _tree.Set(path, lockEntry);
                }
            }
            return lockEntry;

        }

        public void SetDeleted(IEnumerable<string> path)
        {
            lock (_tree)
            {
                // GetEntry takes the _tree lock again on the same thread, which works because
                // Monitor locks are reentrant. Each active handle is released before the path is
                // cleared.
                if (this.GetEntry(path, false) is Locking.LockEntry lockEntry)
                {
                    foreach (ILockHandle lockHandle in lockEntry.QueryActive(null))
                        lockHandle.Release();

                    _tree.Set(path, null);
                }
            }
        }

        public IEnumerable<ILockEntry> GetAllEntries()
        {
            lock (_tree)
                return _tree.All().ToList();
        }

        public bool IsLockAcquired(string token)
        {
            lock (_activehandles)
                return _activehandles.ContainsKey(token);
        }

        internal void Remove(Locking.LockEntry entry)
        {
            // The path is cleared only if the tree still holds this exact instance. A stale entry
            // therefore cannot clear a newer entry created at the same path after SetDeleted.
            lock (_tree)
                if (ReferenceEquals(_tree.Get(entry.Segments), entry))
                    _tree.Set(entry.Segments, null);
        }

        internal void ReportLock(Locking.LockHandle lh, bool acquired)
        {
            lock (_activehandles)
            {
                // A second acquisition with the same token overwrites the earlier handle. Removing
                // a token that is not present does nothing.
                if (acquired)
                    _activehandles[lh.Token] = lh;
                else
                    _activehandles.Remove(lh.Token);
            }
        }

        private void OnTick(object sender, ElapsedEventArgs e)
        {
            List<Locking.LockEntry> all;
            // The snapshot is taken under the lock and the ticks run outside it, so the tree can
            // change during ticks without breaking this loop.
            lock (_tree)
                all = _tree.All().ToList();

            foreach (Locking.LockEntry entry in all)
            {
                try
                {
                    entry.OnTick();
                }
                catch (Exception x)
                {
                    // Each entry's failure is logged and the loop continues, so one faulty entry
                    // does not stop ticks for the rest.
                    this.Warning(true, $"W4333-01: LM tick error: {x.Message}", x);
                }
            }
        }
    }
}
