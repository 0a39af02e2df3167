/*
 * Base for comparison operators. It marks them binary but, unlike the arithmetic base, not
 * numeric.
 */
using Common;
using SQL2DB.Exceptions;
using System;
using NotSupportedException = System.NotSupportedException;

namespace SQL2DB.LogicalSchema.Operators.Abstract
{
    public abstract class CompareOperator : Operator, BinaryOperator
    {
        protected CompareOperator() : base()
        {
        }
    }
  
}
