/*
 * Reads a 64-bit integer column and widens it to decimal, which holds every such value exactly;
 * NULL gives null.
 */
using System.Data;

namespace Common.Data.Mappings
{
    public class Int64ToDecimalMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            if (!reader.IsDBNull(Index))
                return (decimal)reader.GetInt64(Index);
            return null;
        }
    }
}
