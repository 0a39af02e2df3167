using System;

using SQL2DB.Language;
using SQL2DB.PhysicalSchema;


namespace SQL2DB.DataTypes.Abstract
{
    /// <summary>
    /// This is a CLASS type and represents a variable length record layout.
    /// </summary>
    public abstract class CharacterDataType : VariableLengthDataType
    {
        public override string CType
        {
            get { return "char *"; }
        }

        /// <summary>
        /// Character datatypes map to a runtime string.
        /// </summary>
        public override Type GetRuntimeType()
        {
            return typeof(string);
        }

        /// <summary>
        /// The base returns the raw bytes, which are decoded as UTF-8, so the maximum length counts
        /// bytes, not characters.
        /// </summary>
        public override object ExtractRecordValue(byte[] buffer, int offset)
        {
            object value;
            value = base.ExtractRecordValue(buffer, offset);
            if (value is byte[])
            {
                return System.Text.Encoding.UTF8.GetString((byte[])value);
            }
            throw new NotImplementedException();
        }

        /// <summary>
        /// The whole buffer is decoded, so it must hold exactly the value.
        /// </summary>
        public override object ExtractBareValue(byte[] buffer)
        {
            return System.Text.Encoding.UTF8.GetString(buffer);
        }

        public CharacterDataType(DataTypeIdentifier dbtypeid)
            : base(dbtypeid)
        {
        }
    }
}
