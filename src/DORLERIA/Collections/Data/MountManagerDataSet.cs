/*
 * Defines an ADO.NET DataSet named MountManager with a single Mount table whose twelve columns
 * describe mounted collections, keyed by collection URI.
 */
using System;

using System.Data;

namespace DORLERIA.Collections.Data
{
    public class MountManagerDataSet : DataSet
    {
        public MountManagerDataSet.MountTable Mount { get; }

        public MountManagerDataSet()
            : base("MountManager")
        {
            // The property is assigned and the table added in one step, so Mount and the Tables
            // collection refer to the same instance.
            Tables.Add(Mount = new MountTable());
        }

        public class MountTable : DataTable
        {
            public MountTable()
            : base("Mount")
            {
                var cu = Columns.Add("CollectionURI", typeof(string));
                var cp = Columns.Add("MountPath", typeof(string));
                // Repositories is a single string column here, unlike the list in
                // MountTableRecord.
                var cr = Columns.Add("Repositories", typeof(string));
                var cn = Columns.Add("UserName", typeof(string));
                var cm = Columns.Add("MountMode", typeof(MountMode));
                var dn = Columns.Add("DisplayName", typeof(string));
                var dc = Columns.Add("Description", typeof(string));
                var mk = Columns.Add("ManifestKind", typeof(string));
                var a = Columns.Add("Author", typeof(string));
                var pd = Columns.Add("PublicationDate", typeof(DateTime));
                var hn = Columns.Add("MachineName", typeof(string));
                var fm = Columns.Add("FirstMounted", typeof(DateTime));

                // With CollectionURI as primary key, adding a second row with the same URI throws
                // ConstraintException, and the column no longer accepts nulls.
                PrimaryKey = new DataColumn[] { cu };
            }
        }
    }
}
