/*
 * A table source backed by a subquery; its tables are the subquery's tables, and it adds no join
 * conditions of its own.
 */
namespace SQL2DB.Language.Queries.Sources;

using SQL2DB.Language.Abstract;
using Common;
using SQL2DB.LogicalSchema;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Language.Queries.Conditions;

internal class SubQueryTableSource : ITableSource
{
    public SubQueryStatement Query { get; }

    public IEnumerable<ITableAlias> Tables
        => Query.Tables;

    public SubQueryTableSource(ISubQueryStatement query)
    {
        // The argument must be a SubQueryStatement, and anything else, null included, raises
        // ArgumentNullException.
        this.Query = (query as SubQueryStatement)
            ?? throw new ArgumentNullException(nameof(query));
    }

    public override string ToString()
        => GetType().Name;

    // from ITableSource
    public ICondition GetConditions()
        => new AllCondition();
}
