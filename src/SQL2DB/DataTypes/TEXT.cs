using System;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.DataTypes;

/// <summary>
/// Complete.
/// </summary>
class TEXT : ImageDataType
{
    public TEXT()
        : base(DataTypeIdentifier.TEXT)
    {
    }

    /// <summary>
    /// The runtime type is string.
    /// </summary>
    public override Type GetRuntimeType()
    {
        return typeof(System.String);
    }

    /// <summary>
    /// Serialized as network char, which TEXT_NetworkBlob decodes as UTF-8.
    /// </summary>
    protected override DataTypeIdentifier GetSerializationDataType()
    {
        return DataTypeIdentifier.NETWORK_CHAR;
    }
}
