/*
 * Boolean column type kept in four bytes: it maps to the C int type, reports itself as not
 * comparable and reads a 32-bit integer as a Boolean.
 */
using System;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.DataTypes;

/// <summary>
/// Complete.
/// </summary>
public class BIT : DataType
{
    public override bool IsComparable
    {
        get
        {
            return false;
        }
    }

    public override string CType
    {
        get
        {
            return "int";
        }
    }

    public BIT()
        : base(DataTypeIdentifier.BIT, 4)
    {
    }

    public override Type GetRuntimeType()
    {
        return typeof(Boolean);
    }

    public override object ExtractRecordValue(byte[] buffer, int offset)
    {
        // Any nonzero value reads as true, so 1 and -1 both yield true and only 0 yields false.
        return ExtractInt32(buffer, offset) != 0;
    }

    public override object ExtractBareValue(byte[] buffer)
    {
        return ExtractRecordValue(buffer, 0);
    }
}
