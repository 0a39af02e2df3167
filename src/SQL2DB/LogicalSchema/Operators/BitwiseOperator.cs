/*
 * Bitwise operators share a numeric base. OR and AND are binary and NOT is unary, and none of them
 * carries the float marker.
 */
namespace SQL2DB.LogicalSchema.Operators
{
    abstract class BitwiseOperator : Operator, NumericOperator
    {
        protected BitwiseOperator() : base()
        {
        }
    }
    class BitwiseOROperator : BitwiseOperator, BinaryOperator
    {

    }
    class BitwiseANDOperator : BitwiseOperator, BinaryOperator
    {

    }

    class BitwiseNOTOperator : BitwiseOperator, UnaryOperator
    {

    }
}
