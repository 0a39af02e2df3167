/*
 * Column as declared in a table, adding to IColumn its ColumnId, IDataType, nullability and
 * identity flag.
 */
using SQL2DB.PhysicalSchema;

namespace SQL2DB.LogicalSchema
{
	public interface IColumnDefinition : IColumn
	{
        public int                 ColumnId
        {
            get;
        }

        public IDataType DataType
        {
            get;
        }

        public bool                IsNullable
        {
            get;
        }

        public bool                IsIdentity
        {
            get;
        }
    }
}
