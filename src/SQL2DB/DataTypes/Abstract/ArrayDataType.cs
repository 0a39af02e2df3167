/*
 * Base for types that carry a length. A length specification is both allowed and required, and
 * 1024 is reported as the largest allowed length. The fixed part length is passed straight to
 * DataType.
 */
using SQL2DB.Records;
using SQL2DB.Language;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.DataTypes.Abstract
{
    public abstract class ArrayDataType : DataType
    {
        public override bool HasLengthSpecification
        {
            get { return true; }
        }

        public override bool RequiresLengthSpecification
        {
            get { return true; }
        }

        /// <summary>
        /// Maximum length allowed is 1024.
        /// </summary>
        public override int MaximumAllowableLength
        {
            get { return 1024; }
        }
        public ArrayDataType(DataTypeIdentifier dbtypeid, int fixedlength)
            : base(dbtypeid, fixedlength)
        {
        }
    }
}
