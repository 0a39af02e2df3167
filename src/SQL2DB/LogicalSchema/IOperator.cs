/*
 * Operator contract with C and reparseable text forms, an OperatorIdentifier, and Flip returning
 * another IOperator. IOperatorArgumentKind adds GetKind for a given permutation index.
 */
using SQL2DB.PhysicalSchema;


using SQL2DB.QueryPlanning;

namespace SQL2DB.LogicalSchema
{
    public interface IOperator
    {
        public string GetCString();
        public string GetReparseableString();
        public OperatorIdentifier GetIdentifier();
        public IOperator Flip();
    }
    
    public interface IOperatorArgumentKind : IOperator
    {
        public ArgumentKind GetKind(int permutation);
    }
}
