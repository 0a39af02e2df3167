/*
 * Reads an integer column and converts it to the enum type given at construction.
 */
using System;
using System.Data;

namespace Common.Data.Mappings
{
    public class EnumMapping : Mapping
    {
        private Type EnumType { get; }

        public EnumMapping(Type type)
        {
            EnumType = type;
        }

        public override object ReadValue(IDataReader reader)
        {
            // NULL becomes 0, and Enum.ToObject does not check for defined members, so 0 or any
            // unknown number still yields an enum value that Apply writes.
            int value = reader.IsDBNull(Index) ? 0 : reader.GetInt32(Index);

            return Enum.ToObject(EnumType, value);
        }
    }
}
