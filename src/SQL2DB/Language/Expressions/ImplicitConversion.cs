/*
 * Wraps a value that must change type for an operation. The bucket's own data type is the target
 * type, while validation and variable allocation go to the argument. Emitting produces the
 * argument's value and then a ConvertValue to the target type.
 */
using System.Collections.Generic;
using SQL2DB.Language.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Stack;

namespace SQL2DB.Language.Expressions
{
    /// <summary>
    /// A value converted to another type where an operation needs it (see
    /// <see cref="Conversion.AutomaticTypeConversion"/>): the value, then ConvertValue.
    /// </summary>
    internal class ImplicitConversion : Bucket, IGenerateCode, IBucketContainer
    {
        public Bucket Argument { get; private set; }

        public ImplicitConversion(Bucket argument, IDataType to) : base(to)
        {
            Argument = argument;
        }

        IEnumerable<Bucket> IBucketContainer.GetDescendants()
        {
            yield return Argument;
        }

        /// <summary>
        /// A constant argument stays constant after conversion.
        /// </summary>
        protected override bool GetIsConstant() => Argument.IsConstant;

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
            context.Emit(new ConvertValue(BucketDataType));
        }

        /// <summary>
        /// Writes only the argument, with no conversion, so the rewritten SQL leaves the conversion
        /// implicit again.
        /// </summary>
        public override void GetReparseableString(IRewriteContext sb)
        {
            Argument.GetReparseableString(sb);
        }
    }
}
