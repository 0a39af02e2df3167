/*
 * Logical AND, OR and NOT share a base; AND and OR are binary and NOT is unary. IS NULL is also
 * unary but derives from Operator directly, outside that base.
 */
namespace SQL2DB.LogicalSchema.Operators
{
    public abstract class LogicalOperator : Operator
    {
        protected LogicalOperator() : base()
        {
        }
    }
    public class LogicalANDOperator : LogicalOperator, BinaryOperator
    {
    }
    public class LogicalOROperator : LogicalOperator, BinaryOperator
    {
    }

    public class LogicalNOTOperator : LogicalOperator, UnaryOperator
    {
    }

    class IsNullOperator : Operator, UnaryOperator
    {

    }
}
