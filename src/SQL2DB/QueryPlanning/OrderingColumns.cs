/*
 * Holds the ORDER BY columns that no index scan has delivered yet; RemoveMatches trims them from
 * the front as tables are chosen, and Count tells IndexSelector whether a sort is still needed.
 */
using System.Collections.Generic;
using System.Linq;
using SQL2DB.Language.DQL;
using SQL2DB.LogicalSchema;

namespace SQL2DB.QueryPlanning;

internal class OrderingColumns
{
    private readonly List<OrderingColumn> _columns;

    public int Count => _columns.Count;

    public OrderingColumns(IEnumerable<OrderingColumn> columns) => _columns = columns.ToList();

    public void RemoveMatches(ITableAlias stable, IConstraint sindex, CursorDirection direction)
    {
        IColumnName indexcol;

        IEnumerator<IColumnName> indexcolumns = sindex.Columns.GetEnumerator();

        // Walks the ordering columns and the index columns in step and stops at the first column
        // of another table, an exhausted index, a name mismatch or a direction mismatch, so only a
        // matching prefix is removed.
        for (; ; )
        {
            OrderingColumn col = _columns.FirstOrDefault();
            if (col == null || stable != col.Alias || !indexcolumns.MoveNext())
            {
                break;
            }
            indexcol = indexcolumns.Current;
            if (!indexcol.MatchName(col.Name))
            {
                break;
            }
            SortOrder scandir = indexcol.Order;
            // A reverse cursor flips the index order; for example, a descending index column read
            // in reverse matches an ascending ORDER BY column.
            scandir = direction == CursorDirection.Reverse ? scandir.Invert() : scandir;
            if (scandir != col.Order)
            {
                break;
            }
            _columns.RemoveAt(0);
        }
    }
}
