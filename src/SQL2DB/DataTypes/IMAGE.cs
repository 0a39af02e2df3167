/*
 * Image column type whose runtime value is a byte array and which is serialized under the network
 * binary identifier instead of its own.
 */
using System;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.DataTypes;

/// <summary>
/// Complete.
/// </summary>
class IMAGE : ImageDataType
{
    public override string CType
    {
        get
        {
            // On the C side the value is an unsigned 64-bit number, not a byte pointer.
            return "DB_UI64";
        }
    }

    public override bool IsImage
    {
        get
        {
            return true;
        }
    }

    public IMAGE()
        : base(DataTypeIdentifier.IMAGE)
    {
    }

    public override Type GetRuntimeType()
    {
        return typeof(Byte[]);
    }

    protected override DataTypeIdentifier GetSerializationDataType()
    {
        return DataTypeIdentifier.NETWORK_BINARY;
    }
}
