/*
 * Names a result value with AS. Data type, constancy, validation and variable allocation pass to
 * the wrapped item, and Name holds the label. Unlike the bracketed and conversion wrappers, it
 * does not implement IGenerateCode.
 */
using System.Collections.Generic;
using Common;
using SQL2DB.Language.Abstract;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language.Expressions
{
    /// <summary>
    /// A result value named with AS; the statement context emits its item.
    /// </summary>
    internal class LabeledExpression : Bucket, IBucketContainer, INamedValue
    {
        public Bucket Item { get; private set; }

        public string Name { get; }

        public LabeledExpression(Bucket item, string name)
        {
            Item = item;
            Name = name;
        }

        IEnumerable<Bucket> IBucketContainer.GetDescendants()
        {
            yield return Item;
        }

        protected override bool GetIsConstant() => Item.IsConstant;

        public override IDataType GetDataType() => Item.BucketDataType;

        public override void Validate(ISQLResolutionContext nc)
        {
            // Validation can replace the item, so the result is stored back.
            Item = nc.ValidateBucket(Item);
        }

        public override void AllocateVariables(StatementContext context)
        {
            Item.AllocateVariables(context);
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            Item.GetReparseableString(sb);
            sb.Append(" AS ");
            // The name goes through SQLIDQuote so that the label reparses as an identifier.
            sb.Append(Name.SQLIDQuote());
        }
    }
}
