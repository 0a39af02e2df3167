/*
 * MAX aggregate; it only selects the Maximum accumulate method.
 */
namespace SQL2DB.Language.Queries.Aggregates;

using SQL2DB.PhysicalSchema;

internal class MaxFunction
    : MinMaxBase
{
    public override AggregateMethod Method => AggregateMethod.Maximum;
}
