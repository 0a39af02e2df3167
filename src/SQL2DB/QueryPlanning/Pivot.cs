/*
 * A candidate index access path for one table: the index plus the search arguments bound to its
 * leading columns, in index order. It is started from one argument and extended with
 * GetNextIndexColumn and AddNextColumn, and IndexSelector ranks candidates by Selectivity, which
 * is recomputed on every read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using SQL2DB.LogicalSchema;

namespace SQL2DB.QueryPlanning;

internal class Pivot : IPivot
{
    private readonly List<ISearchArgument> _arglist = new();

    public IConstraint Index { get; }

    public ITableAlias Table { get; }
    public IEnumerable<object> Values => _arglist.Select(a => a.Value);

    public double Selectivity => ComputeSelectivity();

    public bool IsUnique => GetIsUnique();

    public IEnumerable<ISearchArgument> SearchArguments => _arglist;

    public CursorDirection Direction { get; set; }

    public int ColumnCount => _arglist.Count;

    public int OrderMatch { get; set; }

    public Pivot(ISearchArgument sarg, IConstraint index)
    {
        Table = sarg.Column.Alias;
        Index = index;
        _arglist.Add(sarg);
    }

    public string ToDebugString()
    {
        StringBuilder buff = new();
        buff.AppendFormat(" {0,10:0.00000}", Selectivity);
        buff.AppendFormat(" {0,-10}", Table.Name.SQLIDQuote());
        buff.AppendFormat(" {0,-10}", Index.Name.SQLIDQuote());
        buff.AppendFormat(" {0,3}", ColumnCount);
        buff.AppendFormat(" {0,-16}", Direction);
        buff.AppendFormat(" ({0})", _arglist.ToSeparatorList());
        buff.AppendFormat(" ({0})", Values.ToSeparatorList(", "));
        return buff.ToString();
    }

    public IColumnName GetNextIndexColumn(ISearchArgument sarg)
    {
        IColumnName indexcol = null;
        // The next argument must match the index column right after those already bound; for
        // example, with two arguments on a three-column index, Columns[2] is tested. It returns
        // null when the index is full or the names differ.
        if (_arglist.Count < Index.Columns.Count)
        {
            IColumnName tstcol = Index.Columns[_arglist.Count];
            if (tstcol.MatchName(sarg.Column.Name))
            {
                indexcol = tstcol;
            }
        }
        return indexcol;
    }

    public void AddNextColumn(ISearchArgument sarg) => _arglist.Add(sarg);

    public void SetOrderMatch(int matchcount) => OrderMatch = matchcount;

    private bool GetIsUnique()
    {
        // Unique only when every index column is bound by a key argument.
        if (_arglist.Count == Index.Columns.Count)
        {
            return _arglist.All(e => e.Kind is KeyArgument);
        }
        return false;
    }

    private double ComputeSelectivity()
    {
        double selectivity = 1.0;

        // Each argument adds its kind's factor divided by the number of index columns, and every
        // pivot adds 0.1 per ordering match plus 0.1. For example, one key argument on a
        // two-column index with OrderMatch 0 gives 1 + 0.5 + 0.1 = 1.6.
        double subFactor = 1.0 / Index.Columns.Count;
        foreach (ISearchArgument arg in _arglist)
        {
            selectivity += (arg.Kind.SelectivityFactor) * subFactor;
        }
        selectivity += (1 + OrderMatch) * 0.1;
        return selectivity;
    }
}
