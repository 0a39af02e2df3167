/*
 * Reads an integer column as its decimal string, or null for NULL, so Apply skips the member.
 */
using System.Data;

namespace Common.Data.Mappings
{
    public class Int32ToStringMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            return (!reader.IsDBNull(Index)) ? reader.GetInt32(Index).ToString() ?? "" : null;
        }
    }
}
