/*
 * Numeric types pass their fixed part length to DataType and accept any NumericOperator. Other
 * operators fall through to the base, which logs them and refuses.
 */
using SQL2DB.Language;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.DataTypes.Abstract
{
    public abstract class NumericDataType : DataType
    {
        public NumericDataType(DataTypeIdentifier dbtypeid, int fplength)
            : base(dbtypeid, fplength)
        {
        }

        public override bool SupportsOperator(IOperator op)
        {
            if (op is NumericOperator)
                return true;
            return base.SupportsOperator(op);
        }
    }
}
