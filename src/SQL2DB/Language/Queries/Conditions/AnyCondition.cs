/*
 * Disjunction (OR) of relations, built on the shared Condition logic with a logical OR operator.
 */
namespace SQL2DB.Language.Queries.Conditions;

using SQL2DB.LogicalSchema;
using SQL2DB.LogicalSchema.Operators;

internal class AnyCondition
    : Condition
{
    public AnyCondition() : base(new LogicalOROperator()) { }
    public AnyCondition(IEnumerable<Bucket> buckets) : base(new LogicalOROperator(), buckets) { }
}
