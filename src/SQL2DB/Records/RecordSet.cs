/*
 * Read-only, indexable list of records sharing one layout. Internal callers append rows through
 * AddRecord, which wraps each given array in a Record. FieldCount comes from the layout's field
 * array, not from the rows.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Metadata.Ecma335;
using Common;
using SQL2DB.Client;
using SQL2DB.LogicalSchema;
using Tools.Build;

namespace SQL2DB.Records
{
    public class RecordSet : IReadOnlyList<Record>
    {

        public int FieldCount => Layout.Fields.Length;

        public Record this[int index] => _records[index];

        public int Count => _records.Count;

        public IRecordLayout Layout { get; }

        List<Record> _records = new List<Record>();

        internal RecordSet(IRecordLayout layout)
        {
            Layout = layout;
        }

        internal void AddRecord(object[] record)
        {
            _records.Add(new Record(this, record));
        }

        public IEnumerator<Record> GetEnumerator()
        {
            return _records.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _records.GetEnumerator();
        }
    }
}
