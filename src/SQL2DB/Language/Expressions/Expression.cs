using SQL2DB.LogicalSchema;

namespace SQL2DB.Language.Expressions
{
    /// <summary>
    /// A sum of terms joined by "+" or "-"; the first term comes with the identity operator.
    /// </summary>
    internal class Expression : OperatorChain
    {
        public Expression WithTerm(Operator op, Bucket term)
        {
            Append(op, term);
            return this;
        }
    }
}
