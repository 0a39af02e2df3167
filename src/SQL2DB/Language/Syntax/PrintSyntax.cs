/*
 * Builds a PRINT statement whose single argument is the next expression.
 */
using SQL2DB.Language.Statements.Diagnostics;

namespace SQL2DB.Language.Syntax
{
    class PrintSyntax : ISQLSyntax
    {
        public object Parse(ISQLParserContext pc)
        {
            return new PrintStatement(pc.ParseExpression());
        }
    }
}
