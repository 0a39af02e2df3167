/*
 * MIN aggregate; it only selects the Minimum accumulate method.
 */
namespace SQL2DB.Language.Queries.Aggregates;

using SQL2DB.PhysicalSchema;

internal class MinFunction
    : MinMaxBase
{
    public override AggregateMethod Method => AggregateMethod.Minimum;
}
