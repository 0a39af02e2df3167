/*
 * WHILE loop with a start label and an exit label, tested at the top of each pass. Emit sets the
 * start label, evaluates the condition and branches to exit when it is false. Otherwise it runs
 * the body and jumps back to start. If the condition is false on the first test, the body never
 * runs. Continue and Exit stay null until Emit runs.
 */
using SQL2DB.Extensions;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op;
using SQL2DB.Op.Flow;

namespace SQL2DB.Language.Statements.Flow
{
    class WhileStatement : FlowStatement, IBreakableStatement
    {
        public Bucket Condition { get; set; }

        public IStatement InnerStatement { get; set; }

        public Label Exit { get; private set; }
        public Label Continue { get; private set; }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append("WHILE ");
            Condition.GetReparseableString(sb);
            sb.Write(" ");
            sb.Write(InnerStatement);
        }

        public override void AllocateVariables(StatementContext context)
        {
            Condition.AllocateVariables(context);
            // Body variables are allocated only when the body implements IAllocateVariables; other
            // bodies are skipped.
            if (InnerStatement is IAllocateVariables) (InnerStatement as IAllocateVariables).AllocateVariables(context);
        }

        public override void Validate(ISQLResolutionContext ns)
        {
            // Condition is replaced with its validated bucket; base.Validate is not called.
            Condition = ns.ValidateBucket(Condition);
            ns.Validate(InnerStatement);
        }

        public override void Emit(StatementContext context)
        {
            // Both labels are assigned before the body is emitted, so they are already set while
            // the body's code is produced.
            Continue = context.CreateLabel(this, "start");
            Exit = context.CreateLabel(this, "exit");

            context.SetLabel(Continue);
            context.Emit(Condition);
            context.Emit(new BranchIfFalse(Exit));
            context.Emit(InnerStatement);
            context.Emit(new Jump(Continue));
            context.SetLabel(Exit);
        }
    }
}
