/*
 * Tracks the mount record of one collection as a state machine. A table row moves the entry from
 * Initial to NotMounted. Collection reports then move it between Mounted and NotMounted, and mount
 * results can move it to Mounted or Failed. The public methods only queue events, and the handlers
 * registered in the constructor do the work later, completing each event with the error they
 * caught or with null. Entering Mounted or NotMounted tells the owning MountManager, which copies
 * the entry's fields into its data row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.AccessControl;
using System.Threading.Tasks;

using DORLERIA.Collections.Data;
using DORLERIA.Diagnostics;
using DORLERIA.Interfaces;
using DORLERIA.Notifications;
using Common;
using Common.Collections;
using Common.Stateful;

namespace DORLERIA.Collections
{
    internal class MountEntry : StatefulObject
    {
        private class NotMounted : StateBase
        {
            public NotMounted() : base() { }
        }

        private class Mounting : StateBase
        {
            public Mounting() : base() { }
        }

        private class Mounted : StateBase
        {
            public Mounted() : base() { }
        }

        private class Failed : StateBase
        {
            /// <summary>
            /// The exception is kept here so that the Error property can expose it while this state
            /// is current.
            /// </summary>
            public Exception Error { get; }
            public Failed(Exception error) : base() { Error = error; }
        }

        private class ApplyRecordEvent : WaitableEventTaskBase<DataRow, int>
        {
            public ApplyRecordEvent(DataRow parameters) : base(parameters) { }
        }

        private class ReportCollectionEvent : WaitableEventTaskBase<ICollectionManagerEntry, int>
        {
            public ReportCollectionEvent(ICollectionManagerEntry parameters) : base(parameters) { }
        }

        private class ReportMountResultEvent : WaitableEventTaskBase<MountTableResult, int>
        {
            public ReportMountResultEvent(MountTableResult parameters) : base(parameters) { }
        }

        public string CollectionURI { get; }
        public string DisplayName { get; private set; }
        public string Description { get; private set; }
        /// <summary>
        /// This is null unless the current state is Failed.
        /// </summary>
        public Exception Error => (State as Failed)?.Error;
        public DateTime FirstMounted { get; private set; }
        public DateTime LastMounted { get; private set; }
        public int ID { get; }
        public string MountPath { get; set; }
        public MountManager Manager { get; }
        public string ManifestKind { get; private set; }

        public MountMode MountMode { get; private set; }

        /// <summary>
        /// The value is computed from State on every read, so it always reflects the current state.
        /// </summary>
        public MountState MountState => GetMountState();
        public DateTime PublicationDate { get; private set; }
        public OrderedSet<string> Repositories { get; }

        public MountEntry(MountManager manager, string colluri) : base()
        {
            this.Manager = manager;
            this.CollectionURI = colluri;
            this.Repositories = new OrderedSet<string>();
            this.ID = ObjectIDFactory.Allocate();
            this.AddHandler<ApplyRecordEvent>(ProcessApplyRecord);
            this.AddHandler<ReportCollectionEvent>(ProcessCollectionReport);
            this.AddHandler<ReportMountResultEvent>(ProcessReportMountResult);
        }

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAMountVerboseTraceFlag));

        public override string ToString()
        {
            return $"{GetType().Name}({ID})";
        }

        /// <summary>
        /// Check throws an ApplicationException, and the default message is used when none is
        /// given. ProcessReportMountResult calls it outside any try block.
        /// </summary>
        protected void Check(bool condition, string message = null)
        {
            if (!condition)
                throw new ApplicationException(message ?? $"M4940-04: mount entry check.");
        }

        /// <summary>
        /// LastMounted is stamped on every entry into Mounted, not only the first one. MountManager
        /// copies it into the FirstMounted column only while that column is still empty.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            if (snew is Mounted)
                LastMounted = DateTime.UtcNow;

            if (snew is Mounted || snew is NotMounted)
                Manager.SetEntryModified(this);
        }

        private void ProcessApplyRecord(ApplyRecordEvent e)
        {
            Exception error = null;
            DataRow trow = e.Parameters;
            try
            {
                // A record can only be applied while the entry is still Initial. A second row for
                // the same URI, or a row that arrives after a collection report, is rejected with
                // InvalidOperationException and caught below.
                if (State is Initial)
                {
                    // MountPath, Repositories and MountMode use direct casts, so a DBNull in those
                    // columns throws an exception. The optional columns go through ReadColumnValue
                    // instead. For example, a Repositories value of "a;b" splits into a and b.
                    MountPath = NormalizeMountPath((string)trow["MountPath"]);
                    Repositories.AddRange(((string)trow["Repositories"]).Split(';'));
                    MountMode = (MountMode)trow["MountMode"];
                    DisplayName = ReadColumnValue<string>(trow, "DisplayName");
                    Description = ReadColumnValue<string>(trow, "Description");
                    ManifestKind = ReadColumnValue<string>(trow, "ManifestKind");
                    PublicationDate = ReadColumnValue<DateTime>(trow, "PublicationDate");
                    FirstMounted = ReadColumnValue<DateTime>(trow, "FirstMounted");
                    // Leaving Initial for NotMounted causes OnEnterState to queue a modification
                    // with the manager.
                    SetState(new NotMounted());
                }
                else
                    throw new InvalidOperationException($"E4933-10: cannot apply record in state [{State}].");
            }
            catch (Exception x)
            {
                Warning(true, $"W4935-03: apply record failed: {x.Message}", x);
                error = x;
            }
            e.Complete(error);
        }

        private void ProcessCollectionReport(ReportCollectionEvent e)
        {
            Exception error = null;
            ICollectionManagerEntry centry = e.Parameters;
            try
            {
                Trace(Verbose, LogSeverity.highlight, $"R4935-06: MM collection {centry.CollectionURI.Quote()} {(centry.IsReady ? "mounted" : "unmounted")} ...");
                // The mount path and mode are refreshed on every report, whether or not the
                // collection is ready.
                MountPath = NormalizeMountPath(centry.FileName);
                MountMode = GetMountMode(centry);

                if (centry.IsReady)
                {
                    var crepl = centry.Replication;
                    // The repository list is replaced as a whole only when replication data
                    // exists. Otherwise the list loaded from the table record is kept.
                    if (crepl != null)
                    {
                        Repositories.Clear();
                        Repositories.AddRange(crepl.RepositoryBindings.Select(r => r.Location));
                    }

                    var manifest = centry.Manifest;
                    // Manifest fields are left unchanged when there is no manifest.
                    if (manifest != null)
                    {
                        DisplayName = manifest.DisplayName;
                        ManifestKind = manifest.Template.ToString();
                        Description = manifest.Description;
                    }

                    SetState(new Mounted());
                }
                else
                {
                    SetState(new NotMounted());
                }
            }
            catch (Exception x)
            {
                error = x.PruneToSignificant();
                Warning(true, $"W4934-06: report processing error: {error.Message}", error);
            }

            e.Complete(error);
        }

        /// <summary>
        /// This handler has no try block of its own and checks e.Error, the error carried by the
        /// event, instead of an error it catches. A result with no error and a mount path moves the
        /// entry to Mounted. An error moves it to Failed with that error. With neither, the state
        /// stays as it is.
        /// </summary>
        private void ProcessReportMountResult(ReportMountResultEvent e)
        {
            MountTableResult mr = e.Parameters;
            Check(CollectionURI == mr.CollectionURI);
            Trace(Verbose, LogSeverity.pimp, $"M4940-03: MM collection {mr.CollectionURI} mount result:", ObjectDebugFormatter.ToDebugString(e.Parameters));
            if (e.Error == null && mr.MountPath is string mountpath)
            {
                // The path is normalised before comparing so that it matches the stored form.
                mountpath = NormalizeMountPath(mountpath);
                if (mountpath != MountPath)
                    MountPath = mountpath;

                SetState(new Mounted());
            }
            else if (e.Error is Exception x)
                SetState(new Failed(x));
        }

        /// <summary>
        /// The row is applied later on the event queue, and the returned Task is the task of the
        /// queued event.
        /// </summary>
        public Task ApplyTableRecord(DataRow row)
        {
            return QueueEvent(new ApplyRecordEvent(row)).Task;
        }

        public Task Report(ICollectionManagerEntry centry)
        {
            return QueueEvent(new ReportCollectionEvent(centry)).Task;
        }

        public Task Report(MountTableResult result)
        {
            return QueueEvent(new ReportMountResultEvent(result)).Task;
        }

        public static string NormalizeMountPath(string argument)
        {
            // The same normalisation is used for stored paths and for query paths in
            // MountManager.MatchQuery, so both are compared in one form.
            return PathBuilder.Parse(argument).ToRootedPath();
        }

        private MountState GetMountState()
        {
            return
                (State is NotMounted) ? MountState.NotMounted :
                (State is Mounting) ? MountState.Mounting :
                (State is Mounted) ? MountState.Mounted :
                (State is Failed) ? MountState.Failed :
                MountState.Unspecified;
        }

        /// <summary>
        /// A pending delete takes precedence: a persistent collection that is pending deletion is
        /// reported as Disabled. A collection that is neither pending deletion nor persistent is
        /// OnDemand.
        /// </summary>
        private MountMode GetMountMode(ICollectionManagerEntry centry)
        {
            return
                centry.IsDeletePending ? MountMode.Disabled :
                centry.IsPersistent ? MountMode.Automatic :
                MountMode.OnDemand;
        }

        /// <summary>
        /// The default value is returned whenever the cell does not hold a T. For example, DBNull
        /// gives a null string or DateTime.MinValue.
        /// </summary>
        private T ReadColumnValue<T>(DataRow row, string colname)
        {
            return row[colname] is T tvalue ? tvalue : default(T);
        }
    }
}
