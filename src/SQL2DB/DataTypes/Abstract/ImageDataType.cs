/*
 * Image columns take an 8-byte fixed part, exposed to C as DB_UI64. They are flagged as images and
 * cannot be compared. Each subclass supplies the identifier they are serialized under.
 */
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.DataTypes.Abstract
{
    public abstract class ImageDataType : DataType
    {
        /// <summary>
        /// The IMAGE type is saved as a 64-bit long integer.
        /// </summary>
        protected abstract DataTypeIdentifier GetSerializationDataType();

        public override DataTypeIdentifier SerializeAsTypeID
        {
            get { return GetSerializationDataType(); }
        }

        public override bool IsComparable
        {
            get { return false; }
        }

        public override string CType
        {
            get { return "DB_UI64"; }
        }

        public override bool IsImage
        {
            get { return true; }
        }

        public ImageDataType(DataTypeIdentifier dbtypeid)
            : base(dbtypeid, 8)
        {
        }
    }
}
