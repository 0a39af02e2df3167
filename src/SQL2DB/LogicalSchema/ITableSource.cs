/*
 * Source of table aliases in a query, together with its ICondition.
 */
using System.Collections.Generic;
using SQL2DB.Language.Abstract;

namespace SQL2DB.LogicalSchema
{
    internal interface ITableSource
    {
        public IEnumerable<ITableAlias> Tables
        {
            get;
        }

        public ICondition GetConditions();
    }
}
