/*
 * Internal interfaces exposing an Operator; only arithmetic operators also carry an
 * OperatorPriority.
 */
using SQL2DB.LogicalSchema;

namespace SQL2DB.Tokens
{
    internal interface IArithmeticOperator
    {
        OperatorPriority Priority { get; }
        Operator Op { get; }
    }

    internal interface IRelationOperator
    {
        Operator Op { get; }
    }
}
