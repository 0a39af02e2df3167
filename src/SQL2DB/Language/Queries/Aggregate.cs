/*
 * Wraps an AggregateFunction and owns the variable that holds its running value. Initialization
 * emits the function's start value and stores it in Variable, and each Emit lets the function emit
 * its accumulation step.
 */
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Variables;

namespace SQL2DB.Language.Queries;

internal class Aggregate : IGenerateCode
{
    public IVariable? Variable { get; set; }
    public AggregateFunction Function { get; }

    public IDataType DataType => Function.GetDataType();

    public Aggregate(AggregateFunction function)
    {
        this.Function = function;
        // This back-reference is how AggregateFunction.Emit finds the Variable to read.
        this.Function.Aggregate = this; // ref hack.
    }

    public virtual void EmitInitialization(StatementContext context)
    {
        Function.EmitInitialization(context);
        // Variable must already be assigned when this runs.
        context.Emit(new VariableSet(this.Variable!));
    }

    public void Emit(StatementContext context)
    {
        this.Function.EmitAccumulator(context);
    }
}
