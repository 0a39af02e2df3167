/*
 * Reads a Guid column and returns null for a database NULL, so Apply skips the member.
 */
using System;
using System.Data;

namespace Common.Data.Mappings
{
    public class GuidMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            if (reader.IsDBNull(Index))
                return null;
            return reader.GetGuid(Index);
        }
    }
}
