/*
 * Fixed-length array type whose size is set after construction. SetMaximumLength stores the
 * length, and both MaximumLength and FixedPartLength report it, so the record slot equals the
 * declared size. Subclasses choose the identifier used for serialization.
 */
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.DataTypes.Abstract
{
    /// <summary>
    /// This is a VALUE type and represents a record layout of fixed length.
    /// </summary>
    internal abstract class FixedLengthDataType : ArrayDataType
    {
        private int _maxlength;

        protected abstract DataTypeIdentifier GetSerializationDataType();

        public override DataTypeIdentifier SerializeAsTypeID
        {
            get { return GetSerializationDataType(); }
        }

        public override int MaximumLength
        {
            get { return _maxlength; }
        }

        public override int FixedPartLength
        {
            get { return _maxlength; }
        }

        public override bool IsFixedLengthWithSize
        {
            get { return true; }
        }

        /// <summary>
        /// The -1 passed to the base never shows through FixedPartLength, which is overridden.
        /// Until a length is set, both lengths read 0.
        /// </summary>
        public FixedLengthDataType(DataTypeIdentifier dbtypeid)
            : base(dbtypeid, -1)
        {
        }

        public override void SetMaximumLength(int maxlength)
        {
            _maxlength = maxlength;
        }
    }
}
