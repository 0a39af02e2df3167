/*
 * Reads a boolean column and returns null for a database NULL, so Apply skips the member.
 */
using System.Data;

namespace Common.Data.Mappings
{
    public class BooleanMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            if (reader.IsDBNull(Index))
                return null;
            return reader.GetBoolean(Index);
        }
    }
}
