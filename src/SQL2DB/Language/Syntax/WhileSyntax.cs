/*
 * Parses WHILE, its condition and a single body statement. The object initializer runs in textual
 * order, so the condition's tokens are read before the body's.
 */
using SQL2DB.Language.Statements.Flow;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax
{
	class WhileSyntax : ISQLSyntax
	{
		public object Parse(ISQLParserContext reader)
		{
			reader.Read<WHILE>();
			var result = new WhileStatement()
			{
				Condition = reader.ParseCondition(),
				InnerStatement = reader.ParseStatement()
			};
			return result;
		}
	}
}
