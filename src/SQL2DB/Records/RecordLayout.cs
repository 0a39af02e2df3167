/*
 * Builds a record layout straight from column definitions or procedure parameters instead of a
 * serialized header. Each fixed field gets an offset aligned to 4 bytes, and the running total
 * becomes FixedLength; for tables, non-nullable columns come first and nullable ones follow with
 * no offset, FirstNullable marking where they begin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Records
{
    class RecordLayout : ClientRecordLayout
    {
        private int _nextoffset;
        private readonly TableRecordField[] _fields;

        public string Name { get; private set; }

        public int FixedLength => _nextoffset;

        public int FirstNullable { get; private set; }

        public bool IsLeafRecord { get; set; }

        private RecordLayout(string name)
        {
            ID = -1;
            Name = name;
            // FirstNullable stays -1 when no column is nullable.
            FirstNullable = -1;
        }

        public RecordLayout(string name, IEnumerable<IColumnDefinition> columns) : this(name)
        {
            TableRecordField field;
            List<TableRecordField> list = new List<TableRecordField>();

            // FieldIndex follows list order, not column order: for columns A (nullable), B, C the
            // fields are B = 0, C = 1, A = 2, and FirstNullable becomes 2.
            foreach (var column in columns.Where(c => !c.IsNullable))
            {
                field = new TableRecordField(list.Count, column);

                field.Offset = _nextoffset;
                _nextoffset += PadField(field.Length);
                list.Add(field);
            }

            foreach (var column in columns.Where(c => c.IsNullable))
            {
                if (FirstNullable < 0)
                    FirstNullable = list.Count;

                // Nullable fields keep Offset -1 and add nothing to FixedLength.
                field = new TableRecordField(list.Count, column);
                list.Add(field);
            }

            _fields = list.ToArray();
        }

        public RecordLayout(string name, IEnumerable<IParameter> parameters) : this(name)
        {
            TableRecordField field;
            List<TableRecordField> list = new List<TableRecordField>();

            foreach (var param in parameters)
            {
                field = new TableRecordField(list.Count, param);

                field.Offset = _nextoffset;
                _nextoffset += PadField(field.Length);
                list.Add(field);
            }

            _fields = list.ToArray();
        }

        /// <summary>
        /// Returning the prebuilt array makes the base class's lazy Fields skip header
        /// deserialization.
        /// </summary>
        protected override IRecordField[] ValidateFields()
        {
            IRecordField[] items = _fields;

            return items;
        }

        /// <summary>
        /// Rounds up to a multiple of 4: 5 becomes 8, 8 stays 8, 0 stays 0.
        /// </summary>
        private int PadField(int p) => (p + 3) & ~3;
    }
}
