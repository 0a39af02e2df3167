/*
 * Shared code for MIN and MAX: the argument value is pushed and handed to a single accumulate
 * instruction tagged with the method.
 */
namespace SQL2DB.Language.Queries.Aggregates;

using SQL2DB.Language.Procedures;
using SQL2DB.Op.Aggregate;
using SQL2DB.PhysicalSchema;

internal abstract class MinMaxBase
    : AggregateFunction
{
    public abstract AggregateMethod Method { get; }

    public override void EmitAccumulator(StatementContext context)
    {
        context.Emit(this.Argument);
        context.Emit(new AggregateAccumulate(this.Aggregate!.Variable!, this.Method));
    }
}
