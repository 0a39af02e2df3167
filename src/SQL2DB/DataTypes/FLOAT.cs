/*
 * Double-precision column type read straight from eight buffer bytes, with its own rule for which
 * operators it accepts.
 */
using System;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Load;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.DataTypes;

/// <summary>
/// Complete.
/// </summary>
class FLOAT : NumericDataType
{
    public override string CType
    {
        get
        {
            return "double";
        }
    }

    public FLOAT()
        : base(DataTypeIdentifier.FLOAT, 8)
    {
    }

    public override Type GetRuntimeType()
    {
        return typeof(Double);
    }

    public override object ExtractRecordValue(byte[] buffer, int offset)
    {
        // BitConverter reads the bytes in the machine's byte order.
        return BitConverter.ToDouble(buffer, offset); 
    }

    public override object ExtractBareValue(byte[] buffer)
    {
        return ExtractRecordValue(buffer, 0);
    }

    public override bool SupportsOperator(IOperator op)
    {
        // Order matters: float operators are checked first, so an operator that is also a
        // NumericOperator is still accepted; other numeric operators are refused, and anything
        // else falls to the base rule.
        if (op is FloatOperator)
        {
            return true;
        }
        if (op is NumericOperator)
        {
            return false;
        }
        return base.SupportsOperator(op);
    }
}
