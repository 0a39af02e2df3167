/*
 * Holds one or more variable assignments and forwards validation, variable allocation and emission
 * to each of them in list order.
 */
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Queries;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Op.Variables;
using System.Collections.Generic;
using System.Linq;

namespace SQL2DB.Language.Statements.Variables
{
	class SetStatement : Statement
	{
		public List<VariableAssignment> Assignments;

		public SetStatement()
		{
			Assignments = new();
		}

		public override void Validate(ISQLResolutionContext nc)
		{
			foreach (var assignment in Assignments)
			{
				nc.Validate(assignment);
			}
		}

		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Append("SET");
			// The separator starts as a single space and becomes ", " after the first item, so
			// assignments a and b are written as "SET a, b".
			var or = " ";
			foreach (var assignment in Assignments)
			{
				sb.Append(or);
				assignment.GetReparseableString(sb);
				or = ", ";
			}
		}

		public override void AllocateVariables(StatementContext context)
		{
			foreach (var assignment in Assignments)
			{
				assignment.AllocateVariables(context);
			}
		}

		public override void Emit(StatementContext context)
		{
			foreach (var assignment in Assignments)
			{
				context.Emit(assignment);
			}
		}

		public void AddAssignment(VariableAssignment assignment)
		{
			Assignments.Add(assignment);
		}
	}
}
