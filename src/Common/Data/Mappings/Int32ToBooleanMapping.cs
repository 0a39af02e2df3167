/*
 * Maps an integer column to a boolean where any non-zero value is true; NULL reads as false, so
 * Apply always writes.
 */
using System.Data;

namespace Common.Data.Mappings
{
    public class Int32ToBooleanMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            return !reader.IsDBNull(Index) && (reader.GetInt32(Index) != 0);
        }
    }
}
