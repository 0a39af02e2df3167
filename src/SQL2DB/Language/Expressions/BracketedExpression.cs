/*
 * Wraps an expression in round brackets. Data type, constancy, validation, variable allocation and
 * code generation all pass through to the inner item, and only the reparseable text adds the
 * brackets.
 */
using System.Collections.Generic;
using SQL2DB.Language.Abstract;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language.Expressions
{
    /// <summary>
    /// An expression in round brackets; it evaluates as its content.
    /// </summary>
    internal class BracketedExpression : Bucket, IGenerateCode, IBucketContainer
    {
        public Bucket Item { get; private set; }

        public BracketedExpression(Bucket item)
        {
            Item = item;
        }

        IEnumerable<Bucket> IBucketContainer.GetDescendants()
        {
            yield return Item;
        }

        protected override bool GetIsConstant() => Item.IsConstant;

        public override IDataType GetDataType() => Item.BucketDataType;

        public override void Validate(ISQLResolutionContext nc)
        {
            // Validation may return a different bucket, so the result is stored back in Item; this
            // is why Item has a private setter.
            Item = nc.ValidateBucket(Item);
        }

        public override void AllocateVariables(StatementContext context)
        {
            Item.AllocateVariables(context);
        }

        public void Emit(StatementContext context)
        {
            // Emits no instruction of its own: the brackets only matter to parsing, so evaluation
            // is the item's alone.
            context.Emit(Item);
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append("(");
            Item.GetReparseableString(sb);
            sb.Append(")");
        }
    }
}
