/*
 * Query-side view of an alias that collects search arguments and yields pivots.
 */
using System.Collections.Generic;


namespace SQL2DB.LogicalSchema
{
    public interface IQueryTable
    {
        public ITableAlias Alias
        {
            get;
        }

        public void AddSearchArgument(ISearchArgument sarg);

        public IEnumerable<IPivot> GetPivots();
    }
}
