/*
 * Produces a CompleteTransactionStatement with commit set to false, without consuming any tokens.
 */
using SQL2DB.Language.Statements.Transactions;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax
{
	class RollbackTransactionSyntax : ISQLSyntax
	{
		public object Parse(ISQLParserContext pc)
		{
			return new CompleteTransactionStatement(commit: false);
		}
	}
}
