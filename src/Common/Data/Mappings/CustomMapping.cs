/*
 * Reads the raw column value and passes it to the supplied converter. A database NULL reaches the
 * converter as DBNull.Value, not as null, and a null result makes Apply skip the member.
 */
using System;
using System.Data;

namespace Common.Data.Mappings
{
    public class CustomMapping : Mapping
    {
        public CustomMapping(FieldOrPropertyMember member, int index, Func<object, object> converter)
        {
            Index = index;
            Member = member;
            Converter = converter;
        }

        protected Func<object, object> Converter { get; }

        public override object ReadValue(IDataReader reader)
        {
            var value = reader.GetValue(Index);
            return Converter.Invoke(value);
        }
    }
}
