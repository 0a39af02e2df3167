/*
 * Network binary blob type whose runtime type is byte[]. Record extraction defers to NetworkBlob
 * and casts the result, so a value that is not a byte array raises InvalidCastException.
 */
using SQL2DB.Interfaces;
using SQL2DB.Language;
using SQL2DB.Op;
using SQL2DB.Op.Load;
using SQL2DB.PhysicalSchema;
using System;

namespace SQL2DB.DataTypes.Network
{
    class IMAGE_NetworkBlob : NetworkBlob
    {
        public IMAGE_NetworkBlob()
            : base(DataTypeIdentifier.NETWORK_BINARY)
        {
        }

        public override Type GetRuntimeType()
        {
            return typeof(byte[]);
        }

        public override object ExtractRecordValue(byte[] buffer, int offset)
        {
            return (byte[])base.ExtractRecordValue(buffer, offset);
        }
    }
}
