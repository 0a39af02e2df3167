/*
 * Holds the message, severity and state that RaiserrorSyntax parsed, in argument order. Emit
 * produces a RaiseError operation that carries the E_RAISERROR status.
 */
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Op.Errors;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Language.Statements.Flow
{
	class RaiserrorStatement : FlowStatement
	{
		public string Message { get; }
		public int Severity { get; }
		public int State { get; }

		public RaiserrorStatement(string message, int severity, int state)
		{
			Message = message;
			Severity = severity;
			State = state;
		}

		public override void Emit(StatementContext context)
		{
			context.Emit(new RaiseError(DB_STATUS.E_RAISERROR));
		}
	}
}
