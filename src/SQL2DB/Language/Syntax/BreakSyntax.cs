/*
 * Produces a new BreakStatement without reading any further tokens.
 */
using SQL2DB.Language.Statements.Flow;
using SQL2DB.Parser;

namespace SQL2DB.Language.Syntax
{
    class BreakSyntax : ISQLSyntax
    {
        #region Public Methods

        public object Parse(ISQLParserContext pc)
        {
            return new BreakStatement();
        }
        #endregion
    }
}
