using SQL2DB.Language.DQL;
using SQL2DB.LogicalSchema;

namespace SQL2DB.QueryPlanning;

/// <summary>
/// An ORDER BY item that sorts on a plain query column: the column's table, its name and the
/// sort order.
/// </summary>
internal class OrderingColumn
{
    public ITableAlias Alias { get; }

    public string Name { get; }

    public SortOrder Order { get; }

    public OrderingColumn(OrderingValue value, IQueryColumn column)
    {
        Alias = column.Alias;
        Name = column.Name;
        Order = value.Order;
    }
}
