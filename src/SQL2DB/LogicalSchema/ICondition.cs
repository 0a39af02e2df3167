using SQL2DB.Language;

namespace SQL2DB.LogicalSchema
{
    /// <summary>
    /// A search condition, such as the join condition a table source contributes to its query.
    /// </summary>
    internal interface ICondition : ISQLRewriteElement
    {
    }
}
