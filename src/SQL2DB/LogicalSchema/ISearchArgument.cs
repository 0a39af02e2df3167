/*
 * Search argument on one query column: the operator, the value and whether that value is constant,
 * its ArgumentKind, a boundary condition, the object it came from, and a debug string.
 */
using SQL2DB.QueryPlanning;

using SQL2DB.PhysicalSchema;

namespace SQL2DB.LogicalSchema
{
    public interface ISearchArgument
    {
        public IQueryColumn Column
        {
            get;
        }

        public bool IsConstant
        {
            get;
        }

        public object Value
        {
            get;
        }

        public IOperator Operator
        {
            get;
        }

        public ArgumentKind Kind
        {
            get;
        }

        public object BoundaryCondition
        {
            get;
        }

        public object Origin
        {
            get;
        }

        public string ToDebugString();
    }
}
