/*
 * PRINT statement holding an arbitrary expression object, which Validate replaces with its
 * validated form. It reports the expression as a descendant only when it is a Bucket, and emits
 * the expression followed by a Print operation.
 */
using Common;
using SQL2DB.Extensions;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Op.Statements;
using System.Collections.Generic;

namespace SQL2DB.Language.Statements.Diagnostics
{
    class PrintStatement : Statement, IBucketContainer
    {
        public object Expression { get; private set; }

        public PrintStatement(object expression)
        {
            this.Expression = expression;
        }

        public IEnumerable<Bucket> GetDescendants()
        {
            if (Expression is Bucket b)
                yield return b;
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append("PRINT ");
            sb.Write(Expression);
        }

        public override void Validate(ISQLResolutionContext nc)
        {
            // Only the expression is validated here; base.Validate is not called.
            this.Expression = nc.Validate(Expression);
        }

        public override void Emit(StatementContext context)
        {
            // The expression is emitted before Print so its value is in place when the Print
            // operation follows.
            context.Emit(Expression);
            context.Emit(new Print());
        }
    }
}
