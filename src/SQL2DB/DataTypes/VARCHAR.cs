/*
 * Character column type built on the shared character base with the VARCHAR identifier.
 */
using SQL2DB.DataTypes.Abstract;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.DataTypes;

/// <summary>
/// Complete.
/// </summary>
public class VARCHAR : CharacterDataType
{
    public VARCHAR()
        : base(DataTypeIdentifier.VARCHAR)
    {
    }
}
