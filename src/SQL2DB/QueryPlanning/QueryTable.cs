/*
 * Holds the search arguments for one table alias and derives pivots, which are candidate index
 * access paths, from the constant ones. GetPivots first makes a pivot for each pair of constant
 * argument and index whose first column the argument's column matches. A bound argument only makes
 * a pivot when it fits the index column's sort order. It then goes over the pivots again so that
 * constant arguments can add further index columns to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQL2DB.Extensions;
using SQL2DB.LogicalSchema;

namespace SQL2DB.QueryPlanning
{
    internal class QueryTable
        : IQueryTable
    {
        public IEnumerable<ISearchArgument> SearchArguments => _searcharguments;

        public ITableAlias Alias { get; }

        public QueryTable(ITableAlias table)
        {
            // A null alias throws at once, so Alias is never null afterwards.
            Alias = table ?? throw new ArgumentNullException("table");
            _searcharguments = new List<ISearchArgument>();
        }

        public override string ToString()
        {
            return GetType().Name + "(" + (Alias?.ToString()) + ")";
        }

        public void AddSearchArgument(ISearchArgument sarg)
        {
            _searcharguments.Add(sarg);
        }

        public IEnumerable<IPivot> GetPivots()
        {
            List<Pivot> pivots = new List<Pivot>();

            /*
             * first pivot calc: is · |search_arguments| · |indexes|
             */
            Diagnostics.RuntimeChecking.Check(Alias.CanSelect);
            // This query is deferred and is evaluated again in each loop below, reading the
            // current list of search arguments.
            IEnumerable<ISearchArgument> constantsargs = SearchArguments.Where(s => s.IsConstant);
            foreach (ISearchArgument sarg in constantsargs)
            {
                foreach (IConstraint index in Alias.Table.Indexes.Where(e => e.MatchFirstColumn(sarg.Column.Name)))
                {
                    IColumnName indexcolumn = index.Columns[0];
                    Pivot pivot = new Pivot(sarg, index);
                    // For a bound argument, GetCursorDirection may change the direction to fit the
                    // index column's order; when it returns false, no pivot is made for this
                    // index.
                    if (sarg.Kind is BoundArgument)
                    {
                        CursorDirection d = pivot.Direction;
                        if (sarg.Kind.GetCursorDirection(ref d, indexcolumn.Order))
                        {
                            pivot.Direction = d;
                            pivots.Add(pivot);
                        }
                    }
                    else
                    {
                        pivots.Add(pivot);
                    }
                }
            }

            /*
             * other pivots calc: is · |search_arguments| · |pivots|²
             */
            for (bool haschange = true; haschange; haschange = false)
            {
                foreach (ISearchArgument sarg in constantsargs)
                {
                    foreach (Pivot pivot in pivots)
                    {
                        // A non-null column means this argument can extend the pivot by the next
                        // index column.
                        IColumnName indexcolumn = pivot.GetNextIndexColumn(sarg);

                        if (indexcolumn != null)
                        {
                            if (sarg.Kind is BoundArgument)
                            {
                                CursorDirection d = pivot.Direction;
                                if (!sarg.Kind.GetCursorDirection(ref d, indexcolumn.Order))
                                {
                                    // A bound argument that does not fit the order leaves this
                                    // pivot unchanged, and the next pivot is tried.
                                    continue;
                                }
                                pivot.Direction = d;
                            }
                            pivot.AddNextColumn(sarg);
                            haschange = true;
                        }
                    }
                }
            }
            return pivots;
        }

        private List<ISearchArgument> _searcharguments;
    }
}
