/*
 * Compiles BREAK into a jump to the exit label of the first breakable statement in the current
 * ancestor sequence, and writes BREAK back when the statement is rewritten.
 */
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Flow;
using System;
using System.Linq;

namespace SQL2DB.Language.Statements.Flow
{
	class BreakStatement : FlowStatement
	{
		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Append("BREAK");
		}

		public override void Emit(StatementContext context)
		{
			// If no ancestor is breakable, the statement is rejected at emit time with an
			// InvalidOperationException.
			var breakable = context.Ancestors.OfType<IBreakableStatement>().FirstOrDefault();
			if (breakable != null)
				context.Emit(new Jump(breakable.Exit));
			else
				throw new InvalidOperationException("E4196-08: break statement not allowed outside loop.");
		}
	}
}
