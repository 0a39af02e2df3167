/*
 * Parses the expression at the current position into a ReturnStatement.
 */
using SQL2DB.Language.Statements.Flow;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax
{
	class ReturnSyntax : ISQLSyntax
	{
		public object Parse(ISQLParserContext pc)
		{
			return new ReturnStatement(pc.ParseExpression());
		}
	}
}
