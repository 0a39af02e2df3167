/*
 * Holds the mount table as a data set through DataSetMapper, alongside one MountEntry per
 * collection URI. When the data set loads, each row finds or creates its entry and is applied to
 * it. Reports from collection hosts and mount results are routed to the entries, and entries call
 * SetEntryModified when they reach Mounted or NotMounted. Modifications are handled on the
 * manager's event queue. Until the mapper is Ready they are parked, and they are requeued on
 * entering Ready. Once Ready, each entry is written into its row, changes are accepted, a
 * DataSetModifiedEvent is queued and a mount-table-changed notification is raised.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA.Collections.Data;
using DORLERIA.Diagnostics;
using DORLERIA.Interfaces;
using DORLERIA.Notifications;
using DORLERIA.Serialization;
using DORLERIA.Validation;
using Common;
using Common.Collections;
using Common.Stateful;

namespace DORLERIA.Collections
{
    public class MountManager : DataSetMapper<MountManagerDataSet>, IMountManager
    {
        private class ReadRecordsEvent : WaitableEventTaskBase<MountTableQuery, MountTableRecord[]>
        {
            public ReadRecordsEvent(MountTableQuery parameters) : base(parameters) { }
        }

        private class RegisterEvent : WaitableEventTaskBase<MountTableRecord, MountTableResult>
        {
            public RegisterEvent(MountTableRecord parameters) : base(parameters) { }
        }

        private class DeleteEvent : WaitableEventTaskBase<string, MountTableResult>
        {
            public DeleteEvent(string parameters) : base(parameters) { }
        }

        private class MountEntryModifiedEvent : WaitableEventTaskBase<int>
        {
            public MountEntry Entry { get; }
            public MountEntryModifiedEvent(MountEntry mentry) : base() { Entry = mentry; }
        }

        /// <summary>
        /// Entries are keyed by collection URI. This dictionary is reached both from the event
        /// queue and from caller threads, so it is always accessed under its own lock.
        /// </summary>
        private readonly Dictionary<string, MountEntry> _entries;
        /// <summary>
        /// This holds modification events that were handled before the data set reached Ready.
        /// </summary>
        private readonly WaitableEventQueue<MountEntryModifiedEvent> _pendingmodifications;

        public override IFileAccessor Accessor { get; }
        public int ID { get; }

        public MountManager(IFileAccessor accessor) : base()
        {
            this.Accessor = accessor ?? throw new ArgumentNullException(nameof(accessor));
            this.ID = ObjectNumberFactory.GetNextID();
            this._entries = new Dictionary<string, MountEntry>();
            this._pendingmodifications = new WaitableEventQueue<MountEntryModifiedEvent>();
            this.AddHandler<ReadRecordsEvent>(e => ProcessUserRequest(e, ReadRecords));
            this.AddHandler<MountEntryModifiedEvent>(ProcessMountEntryModified);
        }

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAMountVerboseTraceFlag));

        public override string ToString()
        {
            return $"{GetType().Name}({ID})";
        }

        protected override bool ShowEvents => base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(DORLERIAMountManagerEventsTraceFlag));

        protected override MountManagerDataSet CreateDataSet()
        {
            return new MountManagerDataSet();
        }

        public Task<MountTableRecord[]> ReadMountRecords(MountTableQuery query = null)
        {
            // A null query is replaced by a fresh MountTableQuery, so MatchQuery never receives
            // null.
            query = query ?? new MountTableQuery();
            return QueueEvent(new ReadRecordsEvent(query)).Task;
        }

        public Task Register(MountTableRecord record)
        {
            return QueueEvent(new RegisterEvent(record)).Task;
        }

        /// <summary>
        /// Results for URIs that have no entry are skipped rather than creating one. The entries'
        /// report tasks are not awaited, and the returned task is already complete.
        /// </summary>
        public Task Report(MountTableResult[] results)
        {
            foreach (MountTableResult mr in results)
                GetEntry(mr.CollectionURI, false)?.Report(mr);

            return Task.FromResult(0);
        }

        public Task Delete(string collectionuri)
        {
            return QueueEvent(new DeleteEvent(collectionuri)).Task;
        }

        public Task Report(ICollectionHost colhost)
        {
            // The cast throws InvalidCastException if the host does not implement
            // ICollectionManagerEntry.
            var centry = (ICollectionManagerEntry)colhost;
            // Inventory and hidden collections are ignored. Any other collection gets an entry on
            // its first report.
            if (ShouldTrackEntry(centry))
                return GetEntry(centry.CollectionURI, true).Report(centry);
            else
                return Task.FromResult(0);
        }

        public Task Save()
        {
            return QueueEvent(new SaveEvent()).Task;
        }

        internal void SetEntryModified(MountEntry mentry)
        {
            // MountEntry.OnEnterState calls this method. The queued event's task is not observed.
            QueueEvent<MountEntryModifiedEvent>(new MountEntryModifiedEvent(mentry));
        }

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            // Events parked before the data set reached Ready are handed back to QueueEvent, so
            // updates that arrived during loading are written once rows can be found.
            if (snew is DataSetMapper<MountManagerDataSet>.Ready)
                _pendingmodifications.Requeue(e => QueueEvent(e));
        }

        private void ProcessMountEntryModified(MountEntryModifiedEvent e)
        {
            MountEntry mentry = e.Entry;
            try
            {
                // Readiness is checked when the event is handled, not when it was queued.
                if (State is DataSetMapper<MountManagerDataSet>.Ready)
                    OnMountEntryModified(e.Entry);
                else
                    _pendingmodifications.Enqueue(e);
            }
            catch (Exception x)
            {
                this.Warning(true, $"W4934-03: mount entry modification error: {x.Message}", x);
            }
        }

        protected override void OnDataSetLoaded()
        {
            Trace(Verbose, $"M4935-04: processing {DS.Mount.Rows.Count} record(s) ...");
            // ApplyTableRecord only queues work on each entry, so this loop returns before the
            // rows have been applied.
            foreach (DataRow dr in DS.Mount.Rows)
            {
                string colluri = (string)dr["CollectionURI"];
                MountEntry mentry = GetEntry(colluri, true);
                mentry.ApplyTableRecord(dr);
            }
        }

        private void OnMountEntryModified(MountEntry mentry)
        {
            bool isnew = false, ischanged = false;

            string colluri = mentry.CollectionURI;
            // DataRowCollection.Find searches by primary key, so the Mount table must have
            // CollectionURI as its key, otherwise Find throws.
            DataRow drow = DS.Mount.Rows.Find(colluri);
            if (drow == null)
            {
                drow = DS.Mount.NewRow();
                drow["CollectionURI"] = colluri;
                isnew = true;
                ischanged = true;
            }

            // Each WriteField result is OR-ed into ischanged, so a single field reporting true
            // marks the row as changed. A new row starts out marked as changed.
            drow.BeginEdit();
            ischanged |= WriteField(drow, "MountPath", mentry.MountPath);
            ischanged |= WriteField(drow, "MountMode", mentry.MountMode);
            ischanged |= WriteField(drow, "DisplayName", mentry.DisplayName);
            ischanged |= WriteField(drow, "Description", mentry.Description);
            ischanged |= WriteField(drow, "PublicationDate", mentry.PublicationDate);
            ischanged |= WriteField(drow, "ManifestKind", mentry.ManifestKind);
            // FirstMounted is written only once. The first time the column is empty and the entry
            // has reached Mounted, it takes LastMounted. For example, a first mount at time T
            // stores T, and later mounts leave that value alone.
            if (drow.IsNull("FirstMounted") && mentry.LastMounted != default)
                ischanged |= WriteField(drow, "FirstMounted", mentry.LastMounted);

            // Repositories are joined with ';', which matches the Split in
            // MountEntry.ProcessApplyRecord.
            ischanged |= WriteField(drow, "Repositories", mentry.Repositories.ToSeparatorList(";"));
            drow.EndEdit();

            // A new row is added only after EndEdit, so it enters the table complete.
            if (isnew)
                DS.Mount.Rows.Add(drow);

            if (ischanged)
            {
                // AcceptChanges marks every row of the table as unchanged, so the row states no
                // longer show this change. The queued DataSetModifiedEvent is what signals it.
                DS.Mount.AcceptChanges();

                QueueEvent(new DataSetModifiedEvent());
                NotificationDispatcher.Raise("chat:notification:mount-table-changed", colluri, null);
            }
        }

        private bool ReadRecords(ReadRecordsEvent e)
        {
            // Runs on the manager's event queue; _entries is copied under its lock before filtering.
            MountEntry[] entries;
            lock (_entries)
                entries = _entries.Values.ToArray();
            // The snapshot is filtered outside the lock. Each match is converted into a separate
            // MountTableRecord.
            e.Result = entries
                              .Where(r => MatchQuery(r, e.Parameters))
                              .Select(ConvertEntry)
                              .ToArray();
            return true;
        }

        private MountTableRecord ConvertEntry(MountEntry mentry)
        {
            return new MountTableRecord()
            {
                CollectionURI = mentry.CollectionURI,
                Repositories = mentry.Repositories?.ToList(),
                MountState = mentry.MountState,
                MountPath = mentry.MountPath,
                MountMode = mentry.MountMode,
                FirstMounted = mentry.FirstMounted,
                ManifestKind = mentry.ManifestKind,
                DisplayName = mentry.DisplayName,
                Description = mentry.Description
            };
        }

        private MountEntry GetEntry(string colluri, bool createif)
        {
            MountEntry mentry;
            // The lock is needed because both Report overloads call this method directly on caller
            // threads, not only on the event queue.
            lock (_entries)
            {
                if (!_entries.TryGetValue(colluri, out mentry) && createif)
                {
                    mentry = new MountEntry(this, colluri);
                    _entries.Add(colluri, mentry);
                    Trace(Verbose, $"M4933-12: collection {colluri.Quote()} -> [{mentry}] registered.");
                }
            }

            return mentry;
        }

        private bool ShouldTrackEntry(ICollectionManagerEntry entry)
        {
            return !entry.IsInventory && !entry.IsHidden;
        }

        /// <summary>
        /// Every criterion that is supplied must hold, and a null URI or path is not checked at
        /// all. The query path is normalised the same way as stored paths before comparing.
        /// </summary>
        private bool MatchQuery(MountEntry r, MountTableQuery q)
        {
            bool match = true;
            if (q.AutoMountOnly)
                match = match && r.MountMode == MountMode.Automatic;

            if (q.CollectionURI is string colluri)
                match = match && r.CollectionURI == colluri;

            if (q.MountPath is string mountpath)
            {
                mountpath = MountEntry.NormalizeMountPath(mountpath);
                match = match && r.MountPath == mountpath;
            }

            return match;
        }
    }
}
