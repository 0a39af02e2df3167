using SQL2DB.LogicalSchema;

namespace SQL2DB.Language.Expressions
{
    /// <summary>
    /// A product of factors joined by "*" or "/"; the first factor comes without an operator.
    /// </summary>
    internal class Term : OperatorChain
    {
        public void Add(Bucket factor, Operator op)
        {
            Append(op, factor);
        }

        public Term WithFactor(Bucket factor, Operator op)
        {
            Append(op, factor);
            return this;
        }
    }
}
