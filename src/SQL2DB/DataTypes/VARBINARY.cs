/*
 * Variable-length binary type whose runtime value is a byte array.
 */
using System;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.DataTypes;

/// <summary>
/// Complete.
/// </summary>
class VARBINARY : VariableLengthDataType
{
    public override string CType
    {
        get
        {
            return "unsigned char *";
        }
    }

    public VARBINARY()
        : base(DataTypeIdentifier.VARBINARY)
    {
    }

    public override Type GetRuntimeType()
    {
        return typeof(System.Byte[]);
    }

    public override object ExtractBareValue(byte[] buffer)
    {
        // The bare value is the buffer itself, returned without a copy, so later changes to that
        // array show in the result.
        return buffer;
    }
}
