/*
 * Emits the code for SUM. The accumulator starts at the default value of the argument's numeric
 * type, and every row adds the argument to it using the variable's type. Arguments that are not
 * numeric are rejected when the initialization code is emitted.
 */
namespace SQL2DB.Language.Queries.Aggregates;

using SQL2DB.DataTypes.Abstract;
using SQL2DB.Exceptions;
using SQL2DB.LogicalSchema;
using SQL2DB.LogicalSchema.Operators;
using SQL2DB.Op.Stack;
using SQL2DB.Op.Variables;

internal class SumFunction
    : AggregateFunction
{
    public override void EmitInitialization(StatementContext context)
    {
        var dt = this.Argument.GetDataType();
        // Only NumericDataType arguments are accepted; any other type raises a ParserException
        // with code M2468-24.
        if (dt is NumericDataType)
            context.Emit(dt.DefaultValueLoadInstruction());
        else
        {
            throw new ParserException("M2468-24: SQL aggregate requires numeric expression.");
        }
    }

    public override void EmitAccumulator(StatementContext context)
    {
        IVariable avar = this.Aggregate!.Variable!;
        // Stack order is current total, then argument value; the addition pops both and
        // VariableSet stores the result.
        context.Emit(new VariableGet(avar));
        context.Emit(this.Argument);
        context.Emit(new BinaryOperation(new ArithmeticAdditionOperator(), avar.DataType));
        context.Emit(new VariableSet(avar));
    }
}
