/*
 * An unresolved reference to a column, taken from a token's text. Resolution asks the context for
 * the column with that name, and rewriting writes the name back unchanged.
 */
using SQL2DB.Language.Abstract;
using SQL2DB.Extensions;
using SQL2DB.LogicalSchema;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Queries;

/// <summary>
/// name reference to column.
/// </summary>
internal class ColumnReference : Bucket, ISQLResolutionItem
{
    public string Name { get; }

    public ColumnReference(Token id)
    {
        Name = id.Value;
    }

    object ISQLResolutionItem.Validate(ISQLResolutionContext nc)
    {
        // The context's result is returned as the resolved item.
        return nc.GetColumn(Name);
    }

    public override void GetReparseableString(IRewriteContext sb)
    {
        sb.Write(Name);
    }
}
