/*
 * Builds an in-memory ADO.NET DataSet with three tables: Publications keyed by ID, References
 * keyed by the whole LeftID/Relation/RightID triple, and History keyed by PubID, EventKind and
 * EventTime. The tables are created and keyed first and added to the set before the
 * Publication_History relation is defined, because a relation can only join tables that already
 * belong to the same DataSet.
 */
using System;
using System.Data;

namespace DORLERIA.Publications
{
    public class PublicationDataSet : DataSet
    {
        public PublicationDataSet()
            : base("PublicationDataSet")
        {
            // Define PublicationTable
            Publications = new DataTable("Publications");
            Publications.Columns.Add("ID", typeof(string));
            Publications.Columns.Add("ManifestKind", typeof(string));
            Publications.Columns.Add("DisplayName", typeof(string));
            Publications.Columns.Add("Description", typeof(string));
            Publications.Columns.Add("Author", typeof(string));
            Publications.Columns.Add("CreationTime", typeof(DateTime));
            Publications.Columns.Add("ModifiedTime", typeof(DateTime));

            // Setting the primary key also makes ID unique and non-null, so adding a second row
            // with the same ID throws.
            Publications.PrimaryKey = new DataColumn[] { Publications.Columns["ID"] };

            // Define ReferencesTable
            References = new DataTable("References");
            References.Columns.Add("LeftID", typeof(string));
            References.Columns.Add("Relation", typeof(string));
            References.Columns.Add("RightID", typeof(string));

            // The whole triple is the key, so one pair of IDs may be linked by several relations,
            // but an identical triple is rejected.
            References.PrimaryKey = new DataColumn[]
                {
                    References.Columns["LeftID"],
                    References.Columns["Relation"],
                    References.Columns["RightID"]
                };

            // Define HistoryTable
            History = new DataTable("History");
            History.Columns.Add("PubID", typeof(string));
            History.Columns.Add("EventKind", typeof(string));
            History.Columns.Add("EventTime", typeof(DateTime));
            History.Columns.Add("Actor", typeof(string));
            History.Columns.Add("Content", typeof(string));
            History.Columns.Add("Reference", typeof(string));

            // Two events of the same kind for one publication need distinct EventTime values, or
            // the second row is rejected as a duplicate key.
            History.PrimaryKey = new DataColumn[]
                {
                    History.Columns["PubID"],
                    History.Columns["EventKind"],
                    History.Columns["EventTime"]
                };

            // Add tables to the DataSet
            this.Tables.Add(Publications);
            this.Tables.Add(References);
            this.Tables.Add(History);

            // Define DataRelations
            this.Relations.Add("Publication_History", Publications.Columns["ID"], History.Columns["PubID"]);
        }

        /// <summary>
        /// Assigned once in the constructor and never replaced; References and History follow the
        /// same pattern.
        /// </summary>
        public DataTable Publications
        {
            get;
        }

        public DataTable References
        {
            get;
        }

        public DataTable History
        {
            get;
        }
    }
}
