/*
 * Defines the bucket table schema: one row per workspace URI, holding first-seen and last-access
 * times and the containing URI.
 */
using Common.Stateful;
using System;
using System.Data;

namespace DORLERIA.Dashboard.Tables
{
    /// <summary>
    /// Defines the bucket (workspace registry) data table.
    /// </summary>
    public class BucketTable : DataTable
    {
        public BucketTable() : base("Bucket")
        {
            #region Columns
            var c = Columns.Add("URI", typeof(String));
            c.AllowDBNull = false;
            Columns.Add("FirstSeen", typeof(DateTime));
            Columns.Add("LastAccess", typeof(DateTime));
            Columns.Add("ContainerURI", typeof(String));
            #endregion

            #region Constraints
            // The URI key makes Rows.Find work and keeps URIs unique; adding a duplicate URI
            // throws ConstraintException.
            PrimaryKey = new DataColumn[] { c };
            #endregion
        }
    }
}
