/*
 * Base for arithmetic operators, marking each one as both binary and numeric through its
 * interfaces.
 */
using SQL2DB.LogicalSchema;
using SQL2DB.LogicalSchema.Operators;

namespace SQL2DB.LogicalSchema.Operators.Abstract
{
    public abstract class ArithmeticOperator : Operator, BinaryOperator, NumericOperator
    {
        protected ArithmeticOperator() : base()
        {
        }
    }
   
}
