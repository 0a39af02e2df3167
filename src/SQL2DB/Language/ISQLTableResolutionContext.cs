/*
 * Adds table lookup to ISQLResolutionContext, returning an ITableDefinition for a name object.
 */
using SQL2DB.Language.Abstract;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language
{
    internal interface ISQLTableResolutionContext : ISQLResolutionContext
    {
        ITableDefinition GetTable(object tablename);
    }
}
