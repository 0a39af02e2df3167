using System;
using System.Data;
using Common;
using Common.Xml;
using DORLERIA.Dashboard.Tables;
using System.Xml.Serialization;
using DORLERIA.Exceptions;

namespace DORLERIA.Dashboard
{
    public class DashboardDataSet : DataSet
    {
        #region Dataset tables
        public BucketTable Buckets { get; }
        #endregion

        public DashboardDataSet() : base("Dashboard")
        {
            Buckets = new BucketTable();
            Tables.Add(Buckets);
        }
    }

    /// <summary>
    /// Input to ReportItemUsage; URI is the key of the bucket row.
    /// </summary>
    public class ItemUsageReport
    {
        public String URI;  // URI of the item the report is about.
        public String ContainerURI; // URI of the container within which this item resides.
        public ItemUsageEvent Event; // The nature of the event being reported.
    }

    /// <summary>
    /// Only FirstSeen, LastAccess and WorkspaceURI are filled by the dashboard read; ID and
    /// Relevance stay at their defaults.
    /// </summary>
    public class DashboardItemStatus
    {
        public int ID;
        public DateTime FirstSeen; // The first time the item was seen by the dashboard service.
        public DateTime LastAccess;  // The most recent time the item was accessed within the DORLERIA system.
        public String WorkspaceURI; // The URI of the item itself.
        public double Relevance;
    }

    /// <summary>
    /// Has StartTime and EndTime, which ProcessRead does not use.
    /// </summary>
    public class DashboardReadParameters
    {
        public DateTime StartTime;
        public DateTime EndTime;

        public DashboardReadParameters()
        {

        }
    }
}
