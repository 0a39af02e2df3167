using SQL2DB.Language.Abstract;

namespace SQL2DB.Language
{
    /// <summary>
    /// The enclosing statement of a subquery: names that the subquery does not hold itself are
    /// resolved there.
    /// </summary>
    internal interface IParentResolutionContext
        : ISQLResolutionContext
        , ISQLTableResolutionContext
        , ISQLColumnResolutionContext
        , ISQLAliasResolutionContext
        , ISQLProcedureResolutionContext
    {
    }
}
