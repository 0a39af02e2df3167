/*
 * Reads a column through ReadBinary and gives null for a database NULL, so Mapping.Apply leaves
 * the member untouched.
 */
using System.Data;

namespace Common.Data.Mappings
{
    public class BinaryMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            if (!reader.IsDBNull(Index))
                return reader.ReadBinary(Index, false);
            return null;
        }
    }
}
