/*
 * Emits the code for COUNT: the accumulator variable starts at an INT zero and goes up by one for
 * every accumulated row, so three rows leave 3.
 */
namespace SQL2DB.Language.Queries.Aggregates;

using SQL2DB.Factory;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Load;
using SQL2DB.Op.Stack;
using SQL2DB.Op.Variables;

internal class CountFunction
    : AggregateFunction
{
    public CountFunction()
    {
        this.SetDataType(DataTypeFactory.INT);
    }

    public override void EmitInitialization(StatementContext context)
    {
        context.Emit(new LoadInt32(0));
    }

    public override void EmitAccumulator(StatementContext context)
    {
        // Reads the variable, pushes 1, adds them using the variable's type and writes the sum
        // back.
        IVariable avar = this.Aggregate!.Variable!;
        context.Emit(new VariableGet(avar));
        context.Emit(new LoadInt32(1));
        context.Emit(BinaryOperation.Addition(avar.DataType));
        context.Emit(new VariableSet(avar));
    }
}
