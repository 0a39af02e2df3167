namespace SQL2DB.LogicalSchema
{
    /// <summary>
    /// Operator taking two operands.
    /// </summary>
    public interface BinaryOperator : IOperator
    {
    }

    /// <summary>
    /// Operator taking one operand.
    /// </summary>
    public interface UnaryOperator : IOperator
    {
    }

    /// <summary>
    /// Operator that numeric data types support.
    /// </summary>
    public interface NumericOperator : IOperator
    {
    }

    /// <summary>
    /// Numeric operator that floating point data types support too.
    /// </summary>
    public interface FloatOperator : NumericOperator
    {
    }
}
