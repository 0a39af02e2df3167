/*
 * Holds one row's values in the caller's array, stored without copying and read by position.
 */
namespace SQL2DB.Records
{
    public class Record
    {
        private object[] _data;

        public object this[int index] => _data[index];

        public Record(RecordSet set, object[] data)
        {
            _data = data;
        }
    }
}
