/*
 * Maps BEGIN TRANSACTION to a TransactionBegin operation and writes the same keywords back when
 * the statement is rewritten.
 */
using SQL2DB.Extensions;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Op.Statements;

namespace SQL2DB.Language.Statements.Transactions
{
	class BeginTransactionStatement : Statement
	{
		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Write("BEGIN TRANSACTION");
		}

		public override void Emit(StatementContext context)
		{
			context.Emit(new TransactionBegin());
		}
	}
}
