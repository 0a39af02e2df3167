/*
 * Validate resolves every condition and value through the resolution context, then picks one
 * result type from the values and wraps each value of another type id in an implicit conversion.
 * Emit then lays the alternatives out as a chain of tests and jumps that leaves exactly one value
 * on the stack. Validate has to run before Emit, because Emit pushes the converted buckets.
 * Conditions and values are paired by index in two lists that AddAlternative keeps the same
 * length.
 */
using System.Collections.Generic;
using System.Linq;
using SQL2DB.Language.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Flow;
using SQL2DB.Op.Load;

namespace SQL2DB.Language.Expressions
{
    /// <summary>
    /// CASE WHEN condition THEN value ... [ELSE value] END. Each condition is tested in turn and
    /// the value of the first that holds is taken; without ELSE the value is NULL. All values get
    /// the common type of those that have one, converted where needed.
    /// </summary>
    internal class SearchedCaseExpression : Bucket, IGenerateCode, IBucketContainer
    {
        /// <summary>
        /// _conditions[i] guards _values[i]. Both lists only grow through AddAlternative, so an
        /// index is valid in both.
        /// </summary>
        private readonly List<Bucket> _conditions = new List<Bucket>();
        private readonly List<Bucket> _values = new List<Bucket>();
        private Bucket _default;

        public void AddAlternative(Bucket condition, Bucket value)
        {
            _conditions.Add(condition);
            _values.Add(value);
        }

        public void AddDefault(Bucket value)
        {
            _default = value;
        }

        IEnumerable<Bucket> IBucketContainer.GetDescendants()
        {
            // The default joins the descendants only when it is set, so the constant test and
            // AllocateVariables cover it without a null check.
            return _default == null ? _conditions.Concat(_values) : _conditions.Concat(_values).Append(_default);
        }

        protected override bool GetIsConstant()
            => ((IBucketContainer)this).GetDescendants().All(b => b.IsConstant);

        public override void Validate(ISQLResolutionContext nc)
        {
            for (int i = 0; i < _conditions.Count; i++)
            {
                _conditions[i] = nc.ValidateBucket(_conditions[i]);
                _values[i] = nc.ValidateBucket(_values[i]);
            }
            if (_default != null)
            {
                _default = nc.ValidateBucket(_default);
            }

            IDataType type = null;
            // Values of undefined type, such as a NULL literal, take no part in choosing the type.
            // In THEN NULL ELSE 5 only the 5 counts.
            foreach (var value in _default == null ? _values : _values.Append(_default))
            {
                if (!value.BucketDataType.IsUndefined)
                {
                    type = DataTypeOperations.SelectResultType(type, value.BucketDataType);
                }
            }
            // When no value has a defined type, for example every branch is NULL, the type falls
            // back to the first value's type.
            type = type ?? _values[0].BucketDataType;
            for (int i = 0; i < _values.Count; i++)
            {
                _values[i] = Convert(_values[i], type);
            }
            if (_default != null)
            {
                _default = Convert(_default, type);
            }
            SetDataType(type);
        }

        private static Bucket Convert(Bucket value, IDataType type)
        {
            // Only the type id is compared, so a value with the same type id but a different
            // length or precision is left as it is.
            return value.BucketDataType.TypeID == type.TypeID ? value : new ImplicitConversion(value, type);
        }

        public override void AllocateVariables(StatementContext context)
        {
            foreach (var b in ((IBucketContainer)this).GetDescendants())
            {
                b.AllocateVariables(context);
            }
        }

        public void Emit(StatementContext context)
        {
            // For CASE WHEN a THEN 1 WHEN b THEN 2 END the code is: a, BranchIfFalse L1, 1, Jump
            // end, L1: b, BranchIfFalse L2, 2, Jump end, L2: LoadNull, end:.
            var end = context.CreateLabel();
            for (int i = 0; i < _conditions.Count; i++)
            {
                var next = context.CreateLabel();
                context.Emit(_conditions[i]);
                context.Emit(new BranchIfFalse(next));
                context.Emit(_values[i]);
                // The jump skips the later tests, so only the first true condition's value is
                // pushed.
                context.Emit(new Jump(end));
                context.SetLabel(next);
            }
            if (_default != null)
            {
                context.Emit(_default);
            }
            else
            {
                // A NULL is pushed when there is no ELSE, so the path where every test fails also
                // leaves one value.
                context.Emit(new LoadNull());
            }
            context.SetLabel(end);
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append("CASE");
            for (int i = 0; i < _conditions.Count; i++)
            {
                sb.Append(" WHEN ");
                _conditions[i].GetReparseableString(sb);
                sb.Append(" THEN ");
                _values[i].GetReparseableString(sb);
            }
            if (_default != null)
            {
                sb.Append(" ELSE ");
                _default.GetReparseableString(sb);
            }
            sb.Append(" END");
        }
    }
}
