/*
 * Copies the full contents of each SQL Server base table whose name passes a filter into a new
 * DataSet, one DataTable per table. Table names come from the connection's schema metadata, sorted
 * by name, and each table is filled in turn over a single open connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;

namespace Common.Data
{
    public static class MsSqlDataSetExtractor
    {
        public static DataSet ReadDatabase(string connectionstring, string tablenamefilter = null, string datasetname = null)
        {
            DataSet dataSet = new DataSet(datasetname ?? "ExtractorDataSet");
            // Without a filter, ".*" lets every table name through.
            Regex filter = tablenamefilter != null
                ? WildcardFactory.BuildWildcardsFromList(tablenamefilter)
                : new Regex(".*");
            using (SqlConnection sql = new SqlConnection(connectionstring))
            {
                sql.Open();
                // This listing also includes views, hence the BASE TABLE check below.
                DataTable schema = sql.GetSchema("Tables");
                List<DataRow> tables = schema.Rows
                    .Cast<DataRow>()
                    .Where(r => string.Equals(r["TABLE_TYPE"].ToString(), "BASE TABLE", StringComparison.OrdinalIgnoreCase))
                    .Where(r => filter.IsMatch((string)r["TABLE_NAME"]))
                    .OrderBy(r => (string)r["TABLE_NAME"])
                    .ToList();
                foreach (DataRow row in tables)
                {
                    string table = (string)row["TABLE_NAME"];
                    string owner = (string)row["TABLE_SCHEMA"];
                    // Doubling "]" keeps each name bracket-quoted, so a]b becomes [a]]b].
                    using (SqlDataAdapter ada = new SqlDataAdapter("SELECT * FROM [" + owner.Replace("]", "]]") + "].[" + table.Replace("]", "]]") + "]", sql))
                    {
                        DataTable result = new DataTable(table);
                        ada.Fill(result);
                        dataSet.Tables.Add(result);
                    }
                }
            }
            return dataSet;
        }
    }
}
