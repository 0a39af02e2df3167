/*
 * Turns a DBCC statement into a Dbcc operation that carries its integer code.
 */
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Op.Statements;

namespace SQL2DB.Language.Statements
{
	class DbccStatement : Statement
	{
		public int Code { get; set; }
		public override void Emit(StatementContext context)
		{
			context.Emit(new Dbcc(Code));
		}
	}
}
