/*
 * Turns a record's bytes into one object per layout field. The layout's bitmap tells which fields
 * are present. Absent fields stay null in the result, and present values are read one after
 * another after the bitmap.
 */
using Common;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.Extensions;
using SQL2DB.LogicalSchema;

namespace SQL2DB.PhysicalSchema
{
    internal class RecordDataReader
    {
        public RecordDataReader()
        {
        }

        public object[] Deserialize(IRecordLayout layout, byte[] data)
        {
            int layoutsize = layout.BitmapSize;
            int fieldcount = layout.Fields.Length;
            object[] result = new object[fieldcount];
            for (int k = 0; k < fieldcount; k++)
            {
                IRecordField field = layout.Fields[k];
                if (layout.GetBitmapBit(data, k))
                {
                    // The offset starts at BitmapSize and grows by field.Length only for present
                    // fields; if fields 0 and 2 are present, field 2 is read at BitmapSize plus
                    // field 0's length.
                    object value = field.DataType.ExtractRecordValue(data, layoutsize);
                    result[k] = value;
                    layoutsize += field.Length;
                }
            }
            return result;
        }
    }
}
