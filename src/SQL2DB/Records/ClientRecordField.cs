/*
 * Describes one client-side record field from an index, a data type and an optional name, which
 * becomes "(unnamed)" when null; its length is the type's fixed-part length.
 */
using SQL2DB.LogicalSchema;

namespace SQL2DB.Records
{
    class ClientRecordField : IRecordField
    {
        public string Name { get; private set; }

        public int Length => DataType.FixedPartLength;

        public int FieldIndex { get; private set; }

        public IDataType DataType { get; }

        public ClientRecordField(int index, DataTypes.Abstract.DataType dt, string name = null)
        {
            Name = name ?? "(unnamed)";
            DataType = dt;
            FieldIndex = index;
        }
    }
}
