using Newtonsoft.Json.Linq;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Statements.Abstract;
using System;
using System.Collections.Generic;

namespace SQL2DB.Language.Statements
{
	/// <summary>
	/// Represents block of statements to be executed.
	/// </summary>
	class StatementList : FlowStatement, ISQLContainer, ISQLResolutionElement
	{
		// This is implementation as code element container.
		// We do not implement IExecutable. 
		// Each statement is a context without persistended state.
		List<Statement> _statements = new List<Statement>();

		/// <summary>
		/// Only Statement objects are accepted; anything else throws at once.
		/// </summary>
		public void AddObject(object argument)
		{
			if (argument is Statement statement)
			{
				_statements.Add(statement);
			}
			else
			{
				throw new ArgumentException("E4414-20: statement object expected.");
			}
		}

		/// <summary>
		/// Rewrites as BEGIN, then each statement on its own indented line, then END.
		/// </summary>
		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.AppendLine();
			sb.Append("BEGIN");
			sb.Indent();
			foreach (var statement in _statements)
			{
				sb.AppendLine();
				statement.GetReparseableString(sb);
			}
			sb.Unindent();
			sb.AppendLine();
			sb.Append("END");
		}

		/// <summary>
		/// Every pass runs over the child statements in source order, so labels and variables keep
		/// that order.
		/// </summary>
		public override void Validate(Language.Abstract.ISQLResolutionContext nc)
		{
			foreach (var statement in _statements)
			{
				nc.Validate(statement);
			}
		}

		public override void AllocateVariables(StatementContext context)
		{
			foreach (var statement in _statements)
			{
				statement.AllocateVariables(context);
			}
		}

		public override void Emit(StatementContext context)
		{
			foreach (var statement in _statements)
			{
				context.Emit(statement);
			}
		}
	}
}
