/*
 * A relation with a single operand, such as IS NULL. Validation replaces the argument with its
 * validated bucket, and the relation is constant when the argument is. Code generation pushes the
 * argument, then a unary operation typed by it. Rewriting writes IS NULL after the argument and
 * puts any other operator before it.
 */
using System.Collections.Generic;
using System.Linq;
using SQL2DB.Language.Abstract;
using SQL2DB.Extensions;
using SQL2DB.Language.Queries.Conditions;
using SQL2DB.Language.Relations.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.LogicalSchema.Operators;

using SQL2DB.Op.Stack;

namespace SQL2DB.Language.Relations;

/// <summary>
/// Intent is IS NULL and IS NOT NULL in a where clause.
/// </summary>
internal class UnaryRelation : Relation, IBucketContainer
{
    #region Fields

    public Operator Operator { get; }
    public Bucket Argument { get; private set; }

    #endregion Fields

    #region Construction

    public UnaryRelation(Bucket argument, Operator op)
    {
        this.Argument = argument;
        this.Operator = op;
    }
    #endregion Construction

    IEnumerable<Bucket> IBucketContainer.GetDescendants() => new[] { Argument };


    protected override bool GetIsConstant()
    {
        return this.Argument.IsConstant;
    }

    #region Overrides

    public override void Validate(ISQLResolutionContext nc)
    {
        // The validated bucket replaces the original, so Emit and GetDataType see the resolved
        // argument.
        this.Argument = nc.ValidateBucket(this.Argument);
    }

    public override void AllocateVariables(StatementContext context)
    {
        Argument.AllocateVariables(context);
    }

    public override void Emit(StatementContext context)
    {
        // The argument comes first so its value is available when the unary operation runs.
        context.Emit(this.Argument);
        context.Emit(new UnaryOperation(this.Operator, this.Argument.GetDataType()));
    }

    public override void GetReparseableString(IRewriteContext sb)
    {
        // IsNullOperator is written postfix, as x IS NULL. Any other operator is written prefix
        // with a trailing space, as OP x.
        if (this.Operator is IsNullOperator)
        {
            sb.Write(Argument);
            sb.Append(" IS NULL");
        }
        else
        {
            sb.Append(this.Operator.GetReparseableString() + " ");
            sb.Write(Argument);
        }
    }
    #endregion Overrides
}
