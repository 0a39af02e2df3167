/*
 * Column with its owning table and name, and IsSameColumn to compare it against another IColumn.
 */
namespace SQL2DB.LogicalSchema
{
    public interface IColumn
    {
        public ITableDefinition Table
        {
            get;
        }

        public string Name
        {
            get;
        }
        
        public bool IsSameColumn(IColumn other);
    }
}
