/*
 * Pairs an IConstraint with an ITableAlias and carries the data for choosing and driving that
 * index: selectivity, uniqueness, an order-match count, the values and search arguments that feed
 * it, and a settable CursorDirection.
 */
using System;
using System.Collections.Generic;
using SQL2DB.QueryPlanning;

namespace SQL2DB.LogicalSchema
{
    public interface IPivot
    {
        public IConstraint Index
        {
            get;
        }

        public ITableAlias Table
        {
            get;
        }

        public void SetOrderMatch(int matchcount);
        public int OrderMatch
        {
            get;
        }

        public double Selectivity
        {
            get;
        }

        public bool IsUnique
        {
            get;
        }

        public IEnumerable<object> Values
        {
            get;
        }

        public CursorDirection Direction
        {
            get;set;
        }

        public IEnumerable<ISearchArgument> SearchArguments
        {
            get;
        }

        public string ToDebugString();
    }
}
