/*
 * Reads a 64-bit integer column and returns null for a database NULL, so Apply skips the member.
 */
using System.Data;

namespace Common.Data.Mappings
{
    public class Int64Mapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            if (!reader.IsDBNull(Index))
                return reader.GetInt64(Index);
            return null;
        }
    }
}
