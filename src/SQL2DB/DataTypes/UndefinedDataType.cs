/*
 * Fallback for an undefined column type: it has zero size, maps to object at runtime and is
 * serialized under the BasicLimit identifier.
 */
using System;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.DataTypes;

/// <summary>
/// Placeholder for a data type that is not defined.
/// </summary>
public class UndefinedDataType : DataType
{
    public override DataTypeIdentifier SerializeAsTypeID
    {
        get
        {
            return DataTypeIdentifier.BasicLimit;
        }
    }

    public UndefinedDataType()
        : base(DataTypeIdentifier.Undefined, 0)
    {
    }

    public override Type GetRuntimeType()
    {
        return typeof(System.Object);
    }

    public override int GetMemorySpaceRequired()
    {
        // No memory is reserved, which matches the zero size passed to the base.
        return 0;
    }
}
