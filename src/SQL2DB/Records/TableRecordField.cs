/*
 * Describes a field backed by a table column, a procedure parameter or a bare data type, whichever
 * its constructor received. Name and DataType check the column first, then the parameter, then
 * fall back to "#" plus the index or to the explicit type. Offset starts at -1 until a layout
 * assigns one.
 */
using SQL2DB.LogicalSchema;

namespace SQL2DB.Records
{
    class TableRecordField : IRecordField, ITableRecordField, IProcedureParameterField
    {
        public int FieldIndex { get; set; }

        public IColumnDefinition Column { get; private set; }

        public IParameter Parameter { get; private set; }

        public int Offset { get; set; }

        /// <summary>
        /// A field with no data type reports length 0, so padding leaves it at 0 bytes in a fixed
        /// part.
        /// </summary>
        public int Length
        {
            get
            {
                int result = 0;

                if (DataType != null)
                    result = DataType.FixedPartLength;

                return result;
            }
        }

        public string Name
        {
            get
            {
                if (Column != null)
                    return Column.Name;
                if (Parameter != null)
                    return Parameter.Name;
                // With neither column nor parameter, index 3 is named "#3".
                return "#" + FieldIndex.ToString();
            }
        }

        DataTypes.Abstract.DataType _explicitdt;

        public IDataType DataType
        {
            get
            {
                if (Column != null)
                    return Column.DataType;
                if (Parameter != null)
                    return Parameter.DataType;
                return _explicitdt;
            }
        }

        public TableRecordField(int index, IColumnDefinition column)
        {
            FieldIndex = index;
            Column = column;
            Offset = -1;
        }

        public TableRecordField(int index, IParameter param)
        {
            Parameter = param;
            FieldIndex = index;
            Offset = -1;
        }

        public TableRecordField(int index, DataTypes.Abstract.DataType dt)
        {
            FieldIndex = index;
            _explicitdt = dt;
            Offset = -1;
        }
    }
}
