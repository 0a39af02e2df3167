/*
 * Collects declared variables and makes them known at validation time rather than at run time.
 * Validate adds each variable to the resolution context, and Emit produces no operation.
 */
using Common;
using SQL2DB.Extensions;
using SQL2DB.Language.Queries;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using System.Collections.Generic;
using System.Linq;

namespace SQL2DB.Language.Statements.Variables
{
	class DeclareStatement : Statement
	{
		/// <summary>
		/// Guards Validate so that repeated validation adds the variables to the context only once.
		/// </summary>
		private bool _validated;
		List<IVariable> Variables = new List<IVariable>();

		public override void Validate(Language.Abstract.ISQLResolutionContext nc)
		{
			if (!_validated)
			{
				// The resolution context has to implement ISQLContainer, or the cast throws
				// InvalidCastException.
				foreach (var variable in Variables)
				{
					((ISQLContainer)nc).AddObject(variable);
				}
				_validated = true;
			}
		}

		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Write("DECLARE ");
			sb.Write((from v in Variables select v.Name + " " + v.DataType.TypeName).ToSeparatorList());
		}

		public override void Emit(StatementContext context)
		{
		}

		public void AddVariable(IVariable variable)
		{
			Variables.Add(variable);
		}
	}
}
