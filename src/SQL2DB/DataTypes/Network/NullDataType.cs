/*
 * Datatype of NULL columns. It is identified as BasicLimit, has a zero fixed length and runtime
 * type object, and otherwise keeps the DataType defaults.
 */
using SQL2DB.DataTypes.Abstract;
using SQL2DB.Language;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
using System;

namespace SQL2DB.DataTypes.Network
{
    /// <summary>
    /// The datatype for columns NULL.
    /// </summary>
    class NullDataType : 
            DataType, IDataTypeAlias
    {
        public NullDataType() 
            : base(DataTypeIdentifier.BasicLimit, 0)
        {
        }

        public override Type GetRuntimeType()
        {
            return typeof(object);
        }
    }
}
