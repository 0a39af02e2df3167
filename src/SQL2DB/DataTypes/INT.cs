/*
 * Four-byte signed integer column type, mapped to Int32 at runtime and read from buffers with the
 * base ExtractInt32 helper.
 */
using System;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.Op.Load;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.DataTypes;

/// <summary>
/// Complete.
/// </summary>
class INT : NumericDataType
{
    public override string CType
    {
        get
        {
            return "DB_SI32";
        }
    }

    public INT()
        : base(DataTypeIdentifier.INT, 4)
    {
    }

    public override Type GetRuntimeType()
    {
        return typeof(Int32);
    }

    public override object ExtractRecordValue(byte[] buffer, int offset)
    {
        return ExtractInt32(buffer, offset);
    }

    public override object ExtractBareValue(byte[] buffer)
    {
        // A bare buffer holds only the value, so it is read from byte zero.
        return ExtractInt32(buffer, 0);
    }

    public override LoadInstruction DefaultValueLoadInstruction()
    {
        // The default value is produced by loading a zero Int32.
        return new LoadInt32(0);
    }
}
