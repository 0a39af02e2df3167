/*
 * Date-time column type kept as a signed 64-bit count, which is turned into a .NET DateTime by
 * adding a fixed tick constant; DATETIME2 reuses all of it as an alias.
 */
using System;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Load;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.DataTypes;

/// <summary>
/// Complete.
/// https://learn.microsoft.com/en-us/sql/t-sql/data-types/datetime2-transact-sql
/// </summary>
class DATETIME : NumericDataType
{
    public override string CType
    {
        get
        {
            return "DB_SI64";
        }
    }

    public override bool HasLengthSpecification
    {
        get
        {
            return true;
        }
    }

    public DATETIME()
        : base(DataTypeIdentifier.DATETIME, 8)
    {
    }

    public override Type GetRuntimeType()
    {
        return typeof(DateTime);
    }

    public override object ExtractRecordValue(byte[] buffer, int offset)
    {
        // The stored count is added to the constant before the DateTime is built, so a stored 0
        // gives the DateTime at exactly that constant; a sum outside DateTime's tick range throws.
        return new DateTime(504911232000000000 + ExtractInt64(buffer, offset));
    }

    public override object ExtractBareValue(byte[] buffer)
    {
        return ExtractRecordValue(buffer, 0);
    }

    /// <summary>
    /// The length is accepted but ignored, so the eight-byte size set in the constructor is kept.
    /// </summary>
    public override void SetMaximumLength(int maxlength)
    {
    }
}

/// <summary>
/// Complete.
/// </summary>
class DATETIME2 : DATETIME, IDataTypeAlias
{
}
