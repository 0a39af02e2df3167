/*
 * Describes a record set's columns as a DataTable with one row per field, in the column layout
 * that GetSchemaTable returns.
 */
namespace SQL2DB.Client;

using System;
using System.ComponentModel;
using System.Data;
using SQL2DB.LogicalSchema;
using SQL2DB.Records;

[DesignerCategory("Code")]
internal class VdbSchemaTable : DataTable {

    private RecordSet _recordset;

    public VdbSchemaTable(RecordSet rset) {
        _recordset = rset;

        Columns.Add("ColumnName", typeof(string));
        Columns.Add("ColumnOrdinal", typeof(int));
        Columns.Add("ColumnSize", typeof(int));
        Columns.Add("DataType", typeof(Type));
        Columns.Add("AllowDBNull", typeof(bool));

        for (int i = 0; i < rset.FieldCount; i++) {
            IRecordField field = rset.Layout.Fields[i];
            var row = NewRow();
            var t = field.DataType.GetRuntimeType();
            row[0] = field.Name;
            row[1] = i;
            // Column size is not tracked and is always reported as -1.
            row[2] = -1;
            row[3] = t;
            // Nullability follows the runtime type: string allows NULL, while int does not.
            row[4] = !t.IsValueType;
            Rows.Add(row);
        }

        // Rows are marked unchanged so the table presents no pending edits.
        AcceptChanges();
    }
}
