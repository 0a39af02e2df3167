/*
 * A table source made of one alias; it contributes no conditions of its own, so GetConditions
 * returns an empty AND.
 */
namespace SQL2DB.Language.Queries.Sources;

using Common;
using SQL2DB.Language.Abstract;
using SQL2DB.Extensions;
using SQL2DB.LogicalSchema;
using SQL2DB.Language.Queries.Conditions;

internal class SingleTableSource : ITableSource, ISQLRewriteElement
{
    public ITableAlias ?Table { get; }
    public IEnumerable<ITableAlias> Tables
    {
        // Yields exactly one alias; the constructor has already refused null.
        get { yield return Table!; }
    }

    public SingleTableSource(ITableAlias table) =>
        this.Table = table ?? throw new ArgumentNullException(nameof(table));

    public override string ToString()
        => $"{GetType().Name}({Table?.ToString()})";

    // from ITableSource
    public ICondition GetConditions()
        => new AllCondition();

    /// <summary>
    /// Rewrites as the alias itself, meaning the table name plus any AS alias.
    /// </summary>
    public void GetReparseableString(IRewriteContext sb)
        => sb.Write(Table!);
}
