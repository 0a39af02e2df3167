/*
 * RETURN statement: it emits its expression, stores the result in the context's return-value
 * variable and jumps to the return label. A null expression passed to the constructor becomes
 * Constant.Zero, so a bare RETURN yields zero.
 */
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Expressions;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Op.Flow;
using SQL2DB.Op.Variables;

namespace SQL2DB.Language.Statements.Flow
{
    class ReturnStatement : FlowStatement
    {
        public Bucket Expression { get; }

        public ReturnStatement(Bucket expression)
        {
            this.Expression = expression ?? Constant.Zero;
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append("RETURN ");
            Expression.GetReparseableString(sb);
        }

        public override void Validate(ISQLResolutionContext nc)
        {
            base.Validate(nc);
            Expression.Validate(nc);
        }

        public override void Emit(StatementContext context)
        {
            // The value is emitted before VariableSet, and the jump comes last, so the store is
            // done before control leaves.
            context.Emit(Expression);
            context.Emit(new VariableSet(context.ReturnValue));
            context.Emit(new Jump(context.ReturnLabel));
        }
    }

}
