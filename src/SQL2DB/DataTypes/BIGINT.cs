/*
 * Describes the 64-bit signed integer column type: it passes an eight-byte size to the base, maps
 * to Int64 at runtime, reads values with the base ExtractInt64 helper and loads zero as its
 * default.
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
class BIGINT : NumericDataType
{
    public override string CType
    {
        get
        {
            return "DB_SI64";
        }
    }

    public BIGINT()
        : base(DataTypeIdentifier.BIGINT, 8)
    {
    }

    public override Type GetRuntimeType()
    {
        return typeof(Int64);
    }

    public override object ExtractRecordValue(byte[] buffer, int offset)
    {
        // The record form reads at the column's offset in the row buffer, while the bare form
        // below reads a buffer holding only the value, from byte zero.
        return ExtractInt64(buffer, offset);
    }

    public override object ExtractBareValue(byte[] buffer)
    {
        return ExtractInt64(buffer, 0);
    }

    public override LoadInstruction DefaultValueLoadInstruction()
    {
        return new LoadInt64(0);
    }
}
