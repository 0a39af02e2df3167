/*
 * Compiles GOTO into a jump to the label that CreateLabel yields for the name text; LabelStatement
 * places its label through the same call with the same name.
 */
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Op.Flow;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Statements.Flow
{
	class GotoStatement : FlowStatement
	{
		public Identifier Label { get; }
		public GotoStatement(Identifier label)
		{
			Label = label;
		}

		public override void Emit(StatementContext context)
		{
			context.Emit(new Jump(context.CreateLabel(Label.Value)));
		}

		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Append("GOTO " + Label.Value);
		}
	}
}
