/*
 * Keeps the catalog's key records in a sorted list and runs load, modify and save as events of the
 * state machine inherited from CompactCatalog01State. The first read opens the stream and loads on
 * a background task. Updates and deletes turn Idle into Modified. A commit in Modified opens a
 * write stream and saves on another task. Both tasks report back with a completion event that
 * moves the state to Idle or Failed, and OnStateChanged releases the readers and commits that were
 * parked while the stream was open.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Security.Interfaces.Catalogs;

namespace Security.Catalogs.Implementation.Compact
{
    abstract class CompactCatalog02Records : CompactCatalog01State
    {
        /// <summary>
        /// Read events that wait for the first load; they complete with a record snapshot on Idle,
        /// or with the error on Failed.
        /// </summary>
        private readonly WaitableEventQueue<CompactCatalog00.ReadEvent> _readers =
            new WaitableEventQueue<CompactCatalog00.ReadEvent>();

        /// <summary>
        /// Commits, updates and deletes that arrived while a stream was open; they are queued again
        /// as events when the open state ends.
        /// </summary>
        private readonly WaitableEventQueue<CompactCatalog00.CatalogWaitableEvent> _commitwaiters =
            new WaitableEventQueue<CompactCatalog00.CatalogWaitableEvent>();

        protected SortedList<byte[], CatalogKeyRecord> _records;

        public CompactCatalog02Records()
        {
            AddHandler<CompactCatalog00.ReadEvent>(ProcessRead);
            AddHandler<CompactCatalog00.UpdateEvent>(ProcessUpdate);
            AddHandler<CompactCatalog00.DeleteEvent>(ProcessDelete);
            AddHandler<CompactCatalog00.CommitEvent>(ProcessCommit);
            AddHandler<CompactCatalog00.LoadCompleteEvent>(ProcessLoadCompleted);
            AddHandler<CompactCatalog00.SaveCompleteEvent>(ProcessSaveCompleted);
        }

        protected override void OnStateChanged(CompactCatalog00.CatalogState sold, CompactCatalog00.CatalogState snew)
        {
            base.OnStateChanged(sold, snew);
            bool was_open = sold is CompactCatalog00.CompactOpen;
            bool is_open = snew is CompactCatalog00.CompactOpen;

            // Leaving an open state closes the stream. The parked events go back through
            // QueueEvent, so they are handled after this change, in the new state. After a
            // successful save, a waiting commit finds Idle and completes at once, while a waiting
            // update moves Idle to Modified again.
            if(was_open && !is_open)
            {
                CloseStream();

                _commitwaiters.Requeue((e) => QueueEvent(e));
            }

            // Load and save run off the event thread and report back through the completion events
            // they queue.
            if(snew is CompactCatalog00.CompactFirstLoading loading)
            {
                Task.Run(() => Load(loading));
            }
            else if(snew is CompactCatalog00.CompactSave saving)
            {
                Task.Run(() => Save(saving));
            }
            else if(snew is CompactCatalog00.CatalogIdle)
            {
                // Each reader gets its own list built from the current values, but the records in
                // it are shared with the catalog.
                _readers.Complete(null, (r) => r.Results = _records.Values.ToList());
            }
            else if(snew is CompactCatalog00.CatalogFailed fail)
            {
                // Events queued again above are handled once more in Failed, where the commit and
                // modify handlers complete them with InvalidOperationException.
                _commitwaiters.Complete(fail.Error);
                _readers.Complete(fail.Error);
            }
        }

        /// <summary>
        /// Reads are accepted only before and during the first load: the first read opens the
        /// stream for reading and starts loading, and later reads join the queue. In Idle or any
        /// other state, the event completes with InvalidOperationException.
        /// </summary>
        private void ProcessRead(CompactCatalog00.ReadEvent e)
        {
            bool completed = false;
            Exception error = null;

            try
            {
                if(State is CompactCatalog00.CatalogEmpty)
                {
                    SetState(new CompactCatalog00.CompactFirstLoading(OpenStream(false)));
                    _readers.Enqueue(e);
                    completed = true;
                }
                else if(State is CompactCatalog00.CompactFirstLoading)
                {
                    _readers.Enqueue(e);
                    completed = true;
                }
                else
                {
                    throw new InvalidOperationException($"E3506-09: catalog could not be read in state [{State}].");
                }
            }
            catch(Exception x)
            {
                error = x;
            }

            // completed means the event was handed to a queue that will finish it later; otherwise
            // it is finished now, with null or with the caught error.
            if(!completed)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// The event queued by Load ends the loading state: Idle on success, or Failed with the
        /// error. If it arrives in a state that is not open, it is reported as unhandled.
        /// </summary>
        private void ProcessLoadCompleted(CompactCatalog00.LoadCompleteEvent e)
        {
            if(State is CompactCatalog00.CompactOpen)
            {
                if(e.Error == null)
                {
                    SetState(new CompactCatalog00.CatalogIdle());
                }
                else
                {
                    SetState(new CompactCatalog00.CatalogFailed(e.Error));
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessSaveCompleted(CompactCatalog00.SaveCompleteEvent e)
        {
            if(State is CompactCatalog00.CompactSave)
            {
                if(e.Error == null)
                {
                    SetState(new CompactCatalog00.CatalogIdle());
                }
                else
                {
                    SetState(new CompactCatalog00.CatalogFailed(e.Error));
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessUpdate(CompactCatalog00.UpdateEvent e)
        {
            bool completed = false;
            Exception error = null;

            try
            {
                // In Idle or Modified, the record is changed now and the event completes with
                // null; while a stream is open, the event is parked until the state changes.
                if(BeginModify(e))
                {
                    Update(e);
                }
                else
                {
                    completed = true;
                }
            }
            catch(Exception x)
            {
                error = x;
            }

            if(!completed)
            {
                e.Complete(error);
            }
        }

        private void ProcessDelete(CompactCatalog00.DeleteEvent e)
        {
            bool completed = false;
            Exception error = null;

            try
            {
                if(BeginModify(e))
                {
                    Delete(e);
                }
                else
                {
                    completed = true;
                }
            }
            catch(Exception x)
            {
                error = x;
            }

            if(!completed)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// In Idle there is nothing to save, so the commit completes at once. In Modified the
        /// commit is parked and a save starts on a stream opened for writing; the commit is
        /// released when the save ends. While a stream is open the commit waits, and in any other
        /// state it completes with InvalidOperationException.
        /// </summary>
        private void ProcessCommit(CompactCatalog00.CommitEvent e)
        {
            bool completed = false;
            Exception error = null;

            try
            {
                if(!(State is CompactCatalog00.CatalogIdle))
                {
                    if(State is CompactCatalog00.CatalogModified)
                    {
                        _commitwaiters.Enqueue(e);
                        SetState(new CompactCatalog00.CompactSave(OpenStream(true)));
                        completed = true;
                    }
                    else if(State is CompactCatalog00.CompactOpen)
                    {
                        _commitwaiters.Enqueue(e);
                        completed = true;
                    }
                    else
                    {
                        throw new InvalidOperationException($"E3506-12: catalog commit not allowed in state [{State}].");
                    }
                }
            }
            catch(Exception x)
            {
                error = x;
            }

            if(!completed)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// Returns false when the event was parked instead of processed. The first modification in
        /// Idle marks the catalog Modified, and it stays Modified until a commit starts a save.
        /// </summary>
        private bool BeginModify(CompactCatalog00.CatalogWaitableEvent e)
        {
            bool process = true;

            if(State is CompactCatalog00.CatalogIdle)
            {
                SetState(new CompactCatalog00.CatalogModified());
            }
            else if(!(State is CompactCatalog00.CatalogModified))
            {
                if(State is CompactCatalog00.CompactOpen)
                {
                    _commitwaiters.Enqueue(e);
                    process = false;
                }
                else
                {
                    throw new InvalidOperationException($"E3506-11: catalog update not allowed in state [{State}].");
                }
            }

            return process;
        }

        /// <summary>
        /// WasRemoved is false when no record had the key, and the catalog is still marked
        /// Modified.
        /// </summary>
        private void Delete(CompactCatalog00.DeleteEvent e)
        {
            e.WasRemoved = _records.Remove(e.KeyID);
        }

        /// <summary>
        /// A record equal to the stored one under CatalogKeyRecordComparer leaves the stored
        /// instance in place; otherwise the record is added or replaces the old one. The state is
        /// Modified either way, because BeginModify runs first.
        /// </summary>
        private bool Update(CompactCatalog00.UpdateEvent e)
        {
            bool changed = true;

            var r = e.Argument;

            if(_records.TryGetValue(r.KeyID, out var was) && Comparers.CatalogKeyRecordComparer.Equals(r, was))
            {
                changed = false;
            }

            if(changed)
            {
                _records[r.KeyID] = r;
            }

            return changed;
        }

        /// <summary>
        /// Any exception from LoadProtected is caught and carried in the completion event, so the
        /// loading state always gets an event that ends it.
        /// </summary>
        private void Load(CompactCatalog00.CompactOpen loading)
        {
            Exception error = null;

            try
            {
                LoadProtected(loading.Stream);
            }
            catch(Exception x)
            {
                error = x;
            }

            QueueEvent(new CompactCatalog00.LoadCompleteEvent(error));
        }

        private void Save(CompactCatalog00.CompactSave saving)
        {
            Exception error = null;

            try
            {
                SaveProtected(saving.Stream);
            }
            catch(Exception x)
            {
                error = x;
            }

            QueueEvent(new CompactCatalog00.SaveCompleteEvent(error));
        }
    }
}
