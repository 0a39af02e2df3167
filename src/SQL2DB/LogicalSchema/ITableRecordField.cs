/*
 * Table record field that adds its IColumnDefinition and its Offset within the record.
 */
using SQL2DB.PhysicalSchema;

namespace SQL2DB.LogicalSchema
{
    public interface ITableRecordField : IRecordField
    {
        
        public IColumnDefinition Column
        {
            get;
        }

        public int Offset
        {
            get;
        }
    }
}
