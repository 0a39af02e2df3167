/*
 * Describes a record layout whose field list is deserialized from a header byte array only when
 * Fields is first read, so construction does no parsing and a bad header fails on that first read.
 * Subclasses replace that source by overriding ValidateFields. The layout also sizes and reads a
 * per-field bitmap packed 31 bits to each 4-byte word.
 */
using System;
using System.Linq;
using System.Text;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Records
{
    public class ClientRecordLayout : IRecordLayout
    {
        private readonly byte[] _hdata;
        private readonly Lazy<IRecordField[]> _fields;

        public int ID { get; set; }

        public IRecordField[] Fields => _fields.Value;

        public int FieldCount => Fields.Length;

        public int BitmapSize => GetBitmapSize(FieldCount);

        protected ClientRecordLayout()
        {
            _fields = new Lazy<IRecordField[]>(ValidateFields);
        }

        public ClientRecordLayout(byte[] hdata) : this()
        {
            _hdata = hdata;
        }

        public static IRecordLayout FromHeader(byte[] hdata)
        {
            return new ClientRecordLayout(hdata);
        }

        public string ToDebugString()
        {
            StringBuilder result = new StringBuilder();

            foreach (var field in Fields)
            {
                result.AppendFormat("    {0,-20} {1,-20} {2}", field.Name, field.DataType.TypeName, field.Length);
                result.AppendLine();
            }

            return result.ToString();
        }

        protected virtual IRecordField[] ValidateFields()
            => new PhysicalSchema.RecordLayoutReader().Deserialize(_hdata).ToArray();

        /// <summary>
        /// Division binds before the shift, so this is ((count + 31) / 31) words of 4 bytes: 0
        /// fields gives 4 bytes, 31 fields gives 62 / 31 = 2 words, 8 bytes.
        /// </summary>
        private int GetBitmapSize(int count) => (count + 31) / 31 << 2;

        /// <summary>
        /// Bit j sits in word j / 31, byte (j % 31) &gt;&gt; 3 of that word, bit (j % 31) % 8: j =
        /// 40 gives word 1, remainder 9, byte 5, bit 1. Indices at or past FieldCount return false
        /// without reading bmp.
        /// </summary>
        public bool GetBitmapBit(byte[] bmp, int j)
        {
            bool result = false;

            if (j < FieldCount)
            {
                int w = j / 31;
                int mw = j % 31;
                int split = w * 4 + (mw >> 3);

                mw %= 8;

                result = ((bmp[split] & (1 << mw)) != 0);
            }

            return result;
        }
    }
}
