/*
 * Record layout with an ID, a field array and a bitmap size. GetBitmapBit reads one field's bit
 * from a supplied bitmap.
 */
using SQL2DB.PhysicalSchema;

namespace SQL2DB.LogicalSchema
{
    public interface IRecordLayout
    {
        public int ID
        {
            get;
        }

        public IRecordField[] Fields
        {
            get;
        }

        public int BitmapSize
        {
            get;
        }

        public string ToDebugString();
        public bool GetBitmapBit(byte[] bmp, int fieldindex);
    }
}
