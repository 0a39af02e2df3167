/*
 * Character type alias that passes the VARCHAR identifier to the shared character base, just as
 * VARCHAR does.
 */
using SQL2DB.DataTypes.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.DataTypes;

/// <summary>
/// Complete.
/// </summary>
class NVARCHAR : CharacterDataType, IDataTypeAlias
{
    public NVARCHAR()
        : base(DataTypeIdentifier.VARCHAR)
    {
    }
}
