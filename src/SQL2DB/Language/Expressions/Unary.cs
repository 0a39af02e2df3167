/*
 * Validate replaces the argument with its validated form. Emit then pushes the argument and
 * applies a unary operation typed by the argument's type. There is no conversion, so the result
 * type is always the argument's type.
 */
using System.Collections.Generic;
using SQL2DB.Language.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Stack;

namespace SQL2DB.Language.Expressions
{
    /// <summary>
    /// A prefix operator on one operand, such as "-x" or "~x"; the value keeps the operand's type.
    /// </summary>
    internal class Unary : Bucket, IGenerateCode, IBucketContainer
    {
        public Bucket Argument { get; private set; }

        public Operator Operator { get; }

        public Unary(Bucket argument, Operator op)
        {
            Argument = argument;
            Operator = op;
        }

        IEnumerable<Bucket> IBucketContainer.GetDescendants()
        {
            yield return Argument;
        }

        protected override bool GetIsConstant() => Argument.IsConstant;

        /// <summary>
        /// The type is read from the argument each time it is asked for, so it follows the bucket
        /// that Validate puts in place.
        /// </summary>
        public override IDataType GetDataType() => Argument.BucketDataType;

        public override void Validate(ISQLResolutionContext nc)
        {
            Argument = nc.ValidateBucket(Argument);
        }

        public override void AllocateVariables(StatementContext context)
        {
            Argument.AllocateVariables(context);
        }

        public void Emit(StatementContext context)
        {
            context.Emit(Argument);
            context.Emit(new UnaryOperation(Operator, Argument.BucketDataType));
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            // The operator text goes directly before the operand with no space, so a negation
            // rewrites as "-x".
            sb.Append(Operator.GetReparseableString());
            Argument.GetReparseableString(sb);
        }
    }
}
