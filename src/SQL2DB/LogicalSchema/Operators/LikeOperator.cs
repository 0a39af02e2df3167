/*
 * LIKE as a plain binary operator; its SQL text comes from Operator's identifier switch.
 */
using SQL2DB.PhysicalSchema;

namespace SQL2DB.LogicalSchema.Operators
{
    public class LikeOperator : Operator, BinaryOperator
    {

    }
}
