/*
 * Represents IF with an optional ELSE and runs three phases in order. Validate replaces Condition
 * with the validated bucket. AllocateVariables visits the condition and any branch that implements
 * IAllocateVariables. Emit lays out conditional jumps between labels. Validate has to run first,
 * because the later phases use the replaced Condition.
 */
using SQL2DB.Extensions;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Flow;

namespace SQL2DB.Language.Statements.Flow
{
	/// <summary>
	/// IF ([Condition]) [BODY] ELSE [BODY] where body is only the next unconditional Statement allowed.
	/// </summary>
	class IfStatement : FlowStatement
	{
		public Bucket Condition { get; set; }

		public IStatement IfBranch { get; set; }
		public IStatement? ElseBranch { get; set; }

		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Write("IF ");
			sb.Write(Condition);
			sb.Write(" ");
			sb.Write(IfBranch);

			if (ElseBranch is not null)
			{
				sb.Write(" ELSE");
				sb.Write(ElseBranch);
			}
		}

		public override void Validate(Language.Abstract.ISQLResolutionContext nc)
		{
			Condition = nc.ValidateBucket(Condition);
			nc.Validate(IfBranch);
			if (ElseBranch != null)
				nc.Validate(ElseBranch);
		}

		public override void AllocateVariables(StatementContext context)
		{
			Condition.AllocateVariables(context);
			if (IfBranch is IAllocateVariables a1) a1.AllocateVariables(context);
			if (ElseBranch is IAllocateVariables a2) a2.AllocateVariables(context);

		}

		public override void Emit(StatementContext context)
		{
			// The exit label is created for this statement, and both layouts end at it.
			var u = context.CreateLabel(this, "exit");

			context.Emit(Condition);

			// Without ELSE the layout is: condition, BranchIfFalse exit, IF body, exit label. A
			// false condition skips the body.
			if (ElseBranch is null)
			{
				context.Emit(new BranchIfFalse(u));
				context.Emit(IfBranch);
				context.SetLabel(u);
			}
			else
			{
				var a = context.CreateLabel(this, "else");
				context.Emit(new BranchIfFalse(a));
				context.Emit(IfBranch);
				context.Emit(new Jump(u));
				context.SetLabel(a);
				context.Emit(ElseBranch);
				context.SetLabel(u);
			}
		}
	}
}
