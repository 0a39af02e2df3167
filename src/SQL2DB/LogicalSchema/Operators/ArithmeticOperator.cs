/*
 * These are the concrete arithmetic operators, and they have no members of their own. Their text
 * comes from Operator through the type identifier. All except modulo are also marked
 * FloatOperator. Negation derives from Operator directly and is unary.
 */
using Common;
using SQL2DB.Exceptions;
using System;
using NotSupportedException = System.NotSupportedException;

namespace SQL2DB.LogicalSchema.Operators
{
    using Abstract;
    public class ArithmeticAdditionOperator : ArithmeticOperator, FloatOperator
    {
    }

    class ArithmeticMultiplicationOperator : ArithmeticOperator, FloatOperator
    {
    }

    class ArithmeticSubtractionOperator : ArithmeticOperator, FloatOperator
    {
    }
    class ArithmeticModuloOperator : ArithmeticOperator
    {
    }

    class ArithmeticDivisionOperator : ArithmeticOperator, FloatOperator
    {
    }

    class ArithmeticNegationOperator : Operator, FloatOperator, UnaryOperator
    {
    }
}
