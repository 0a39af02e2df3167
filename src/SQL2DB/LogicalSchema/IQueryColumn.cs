/*
 * Column as used inside a query: its ITableAlias, a StaticConstant, and its IColumnDefinition.
 */
using SQL2DB.Language;


namespace SQL2DB.LogicalSchema
{
    public interface IQueryColumn : IColumn
    {
        public ITableAlias Alias
        {
            get;
        }

        public object StaticConstant
        {
            get;
        }

        public IColumnDefinition Definition
        {
            get;
        }
    }
}
