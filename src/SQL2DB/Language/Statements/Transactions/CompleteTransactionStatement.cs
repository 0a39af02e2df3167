/*
 * Serves both COMMIT and ROLLBACK. Successful picks the keyword when the statement is rewritten
 * and is passed to the TransactionComplete operation: true for commit, false for rollback.
 */
using SQL2DB.Extensions;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Op.Statements;

namespace SQL2DB.Language.Statements.Transactions
{
	class CompleteTransactionStatement : Statement
	{
		public bool Successful { get; }
		public CompleteTransactionStatement(bool commit)
		{
			Successful = commit;
		}

		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Write(Successful ? "COMMIT" : "ROLLBACK");
			sb.Write(" TRANSACTION");
		}

		public override void Emit(StatementContext context)
		{
			context.Emit(new TransactionComplete(Successful));
		}
	}
}
