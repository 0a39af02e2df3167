/*
 * Keeps a per-workspace usage registry in a dashboard dataset that is reached through a
 * synchronized file accessor. The public Read and ReportItemUsage methods only wrap their
 * parameters in waitable events and queue them. Handlers registered in the constructor route each
 * event type through ProcessUserRequest to its processing method, and callers await the event's
 * task for the result. Usage reports insert or touch bucket rows, and reads return the rows with
 * the most recent access first.
 */
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Dashboard.Tables;
using DORLERIA.Interfaces;
using DORLERIA.Serialization;
using Common;
using Common.Stateful;
using System;
using System.Data;
using System.Linq;
using System.Runtime.Loader;
using System.Threading.Tasks;
using DORLERIA.Content;
using DORLERIA.Content.Attributes;

namespace DORLERIA.Dashboard
{
    public class DORLERIADashboardManager : DataSetMapper<DashboardDataSet>, IDashboardManager
    {
        public ICollectionManager Collections { get; }
        public String FileName => $"/@/dashboard/dds.xml";

        public DORLERIADashboardManager(ICollectionManager collections)
        {
            Collections = collections;
            // The accessor is created lazily, on first use of Accessor, after Collections has
            // already been assigned.
            _accessor = new Lazy<IFileAccessor>(ValidateAccessor);

            // Each handler pairs an event type with its processing method, so the ReadEvent and
            // UsageReportEvent types must stay distinct.
            AddHandler<UsageReportEvent>(e => ProcessUserRequest(e, ProcessUsageReport));
            AddHandler<ReadEvent>(e => ProcessUserRequest(e, ProcessRead));
        }
        #region Properties
        protected Boolean Verbose => false;
        #endregion

        #region Accessors
        private readonly Lazy<IFileAccessor> _accessor;
        public override IFileAccessor Accessor => _accessor.Value;

        private IFileAccessor ValidateAccessor()
        {
            return new SynchronizedFileAccessor(Collections, FileName, LockDomain.Local);
        }
        #endregion

        #region Dataset mapping methods
        protected override DashboardDataSet CreateDataSet()
        {
            return new DashboardDataSet();
        }
        #endregion

        class ReadEvent : WaitableEventTaskBase<DashboardReadParameters, DashboardItemStatus[]>
        {
            public ReadEvent(DashboardReadParameters parameters) : base(parameters)
            {
            }
        }
        
        public Task<DashboardItemStatus[]> Read(DashboardReadParameters parameters)
        {
            var e = new ReadEvent(parameters);
            QueueEvent(e);
            return e.Task;
        }
        
        private Boolean ProcessRead(ReadEvent e)
        {
            // CurrentRows leaves out deleted rows, and the sort puts the newest LastAccess first.
            var v = new DataView(DS.Buckets, null, "LastAccess DESC", DataViewRowState.CurrentRows);
            e.Result = v.Cast<DataRowView>().Select(v => ConvertRowToItem(v.Row)).ToArray();
            return true;
        }

        /// <summary>
        /// The direct casts rely on FirstSeen, LastAccess and URI being set, which
        /// ProcessUsageReport does for every row it creates. ID and Relevance keep their default
        /// values.
        /// </summary>
        private DashboardItemStatus ConvertRowToItem(DataRow row)
            => new DashboardItemStatus()
            {
                FirstSeen = (DateTime)row["FirstSeen"],
                LastAccess = (DateTime)row["LastAccess"],
                WorkspaceURI = (String)row["URI"]
            };

        class UsageReportEvent : WaitableEventTaskBase<ItemUsageReport, int>
        {
            public UsageReportEvent(ItemUsageReport parameters) : base(parameters)
            {
            }
        }

        public Task ReportItemUsage(ItemUsageReport report)
        {
            var e = new UsageReportEvent(report);
            QueueEvent(e);
            return e.Task;
        }

        private Boolean ProcessUsageReport(UsageReportEvent e)
        {
            var parameters = e.Parameters;
            var uri = parameters.URI;
            // A single timestamp serves both columns, so a newly created row has FirstSeen equal
            // to LastAccess.
            var now = UniqueTimeSource.GetUniqueTime();

            Trace(Verbose, LogSeverity.highlight, $"M4975-01: usage report {uri.Quote()} ({e.Parameters.Event}) ...");

            // Get the bucket row for the workspace in question.
            var row = DS.Buckets.Rows.Find(e.Parameters.URI);

            // The lookup goes through the URI primary key. ContainerURI is written only when the
            // row is created, so later reports carrying a different container leave it unchanged.
            if (row == null)
            {
                row = DS.Buckets.NewRow();
                row["URI"] = uri;
                row["ContainerURI"] = parameters.ContainerURI;
                row["FirstSeen"] = now;
                DS.Buckets.Rows.Add(row);
            }

            row.BeginEdit();
            row["LastAccess"] = now;
            row.EndEdit();

            // Accepting changes commits the inserted or edited row, which clears the row state so
            // that HasChanges reports false afterwards.
            if (DS.HasChanges())
                DS.AcceptChanges();

            return true;
        }
    }
}
