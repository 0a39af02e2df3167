/*
 * Marks a jump target. Emit asks CreateLabel for the label with this name text, the same call
 * GotoStatement makes, and places it at the current emit position. The statement is rewritten as
 * "name:".
 */
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Statements.Flow
{
	class LabelStatement : FlowStatement
	{
		public Identifier Label { get; }
		public LabelStatement(Identifier label)
		{
			Label = label;
		}

		public override void Emit(StatementContext context)
		{
			var label = context.CreateLabel(Label.Value);
			context.SetLabel(label);
		}

		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Append(Label.Value + ":");
		}
	}
}
