/*
 * Builds a GOTO statement from the single identifier token that names the target label, and fails
 * when the current token is not an identifier.
 */
using SQL2DB.Exceptions;
using SQL2DB.Language.Statements.Flow;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax
{
    class GotoSyntax : ISQLSyntax
    {
        public object Parse(ISQLParserContext pc)
        {
            if (pc.Current is Identifier label)
                pc.Read();
            else
                throw new ParserException("E4403-11: label expected.");

            return new GotoStatement(label);
        }
    }
}
