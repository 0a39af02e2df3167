using System;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.DataTypes.Network;

/// <summary>
/// Base class for the character and binary types passed
/// through the network as a length and an offset to the data.
/// Complete.
/// </summary>
abstract class NetworkBlob : DataType, IDataTypeAlias
{
    public NetworkBlob(DataTypeIdentifier dbtypeid) : base(dbtypeid, 8)
    {
    }

    /// <summary>
    /// The slot holds an Int32 length followed by an Int32 offset measured from the slot start. For
    /// example, length 5 and offset 16 read 5 bytes from offset+16.
    /// </summary>
    public override object ExtractRecordValue(byte[] buffer, int offset)
    {
        int legacysize = BitConverter.ToInt32(buffer, offset);
        int position = offset + BitConverter.ToInt32(buffer, offset + 4);
        byte[] result = new byte[legacysize];
        Array.Copy(buffer, position, result, 0, legacysize);
        return result;
    }
}

class TEXT_NetworkBlob : NetworkBlob
{
    public TEXT_NetworkBlob()
        : base(DataTypeIdentifier.NETWORK_CHAR)
    {
    }

    public override Type GetRuntimeType()
    {
        return typeof(string);
    }

    /// <summary>
    /// The extracted bytes are decoded as UTF-8.
    /// </summary>
    public override object ExtractRecordValue(byte[] buffer, int offset)
    {
        byte[] result = (byte[])base.ExtractRecordValue(buffer, offset);
        return System.Text.Encoding.UTF8.GetString(result);
    }
}
