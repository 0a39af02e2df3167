/*
 * Fixed-length binary column type whose values are byte arrays copied out of a buffer and
 * serialized under the VARBINARY identifier instead of its own.
 */
using System;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.Op.Load;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.DataTypes;

/// <summary>
/// Complete.
/// </summary>
class BINARY : FixedLengthDataType
{
    public override string CType
    {
        get
        {
            return "unsigned char *";
        }
    }

    public BINARY()
        : base(DataTypeIdentifier.BINARY)
    {
    }

    public override Type GetRuntimeType()
    {
        return typeof(Byte[]);
    }

    protected override DataTypeIdentifier GetSerializationDataType()
    {
        return DataTypeIdentifier.VARBINARY;
    }

    public override object ExtractRecordValue(byte[] buffer, int offset)
    {
        // The copy length is MaximumLength, so the buffer must hold that many bytes from offset or
        // Array.Copy throws; with length 10 and offset 4, bytes 4 through 13 are copied into a new
        // array.
        int size = MaximumLength;
        byte[] result = new byte[size];
        Array.Copy(buffer, offset, result, 0, size);
        return result;
    }

    public override object ExtractBareValue(byte[] buffer)
    {
        return ExtractRecordValue(buffer, 0);
    }
}
