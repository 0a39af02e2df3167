/*
 * Reads a decimal column and returns null for a database NULL, so Apply skips the member.
 */
using System.Data;

namespace Common.Data.Mappings
{
    public class DecimalMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            if (reader.IsDBNull(Index))
                return null;
            return reader.GetDecimal(Index);
        }
    }
}
