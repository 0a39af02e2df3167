/*
 * Variable-length array type whose record slot is a 4-byte descriptor pointing at the data. A
 * maximum length of 0 counts as unspecified.
 */
using System;

using SQL2DB.PhysicalSchema;
using SQL2DB.Records;
using SQL2DB.Language;

namespace SQL2DB.DataTypes.Abstract
{
    /// <summary>
    /// This is a CLASS type and represents a variable length record layout.
    /// </summary>
    public abstract class VariableLengthDataType : ArrayDataType
    {
        private int _maxlength;

        public override int MaximumLength
        {
            get { return _maxlength; }
        }

        public override bool IsLengthSpecified
        {
            get { return _maxlength > 0; }
        }

        /// <summary>
        /// The 4 bytes are the descriptor read by ExtractRecordValue: a 16-bit length, then a
        /// 16-bit offset.
        /// </summary>
        public VariableLengthDataType(DataTypeIdentifier dbtypeid)
            : base(dbtypeid, 4)
        {
        }

        public override void SetMaximumLength(int maxlength)
        {
            _maxlength = maxlength;
        }

        public override object ExtractRecordValue(byte[] buffer, int offset)
        {
            byte[] bufvalue;
            ushort length;
            ushort offvalue;
            int addr;

            // BitConverter uses machine byte order. The offset is relative to the descriptor:
            // length 3 and offset 10 found at offset 40 copy bytes 50 to 52.
            length = BitConverter.ToUInt16(buffer, offset);
            offvalue = BitConverter.ToUInt16(buffer, offset + 2);

            addr = offset + offvalue;

            bufvalue = new byte[length];

            Array.Copy(buffer, addr, bufvalue, 0, length);

            return bufvalue;
        }

        /// <summary>
        /// Reserves the descriptor plus the full maximum, e.g. 4 + 100 = 104 for a maximum of 100.
        /// </summary>
        public override int GetMemorySpaceRequired()
        {
            return FixedPartLength + MaximumLength;
        }
    }
}
