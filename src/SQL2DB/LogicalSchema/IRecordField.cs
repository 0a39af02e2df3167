/*
 * One field of a record layout: its name, FieldIndex, Length and IDataType.
 */
using SQL2DB.PhysicalSchema;

namespace SQL2DB.LogicalSchema
{
    public interface IRecordField
    {
        public string Name
        {
            get;
        }

        public int FieldIndex
        {
            get;
        }

        public int Length
        {
            get;
        }

        public IDataType DataType
        {
            get;
        }
    }
}
