/*
 * Base class for column-to-member mappings: each subclass reads the column at Index from the data
 * reader, and Apply writes a non-null result into Member on the record.
 */
using System;
using System.Data;

namespace Common.Data.Mappings
{
    public abstract class Mapping
    {
        public int Index;
        public FieldOrPropertyMember Member;

        public abstract object ReadValue(IDataReader reader);

        public virtual void Apply(IDataReader reader, object record)
        {
            object value = ReadValue(reader);
            // A null result leaves the member's current value in place, which is how a database
            // NULL is skipped.
            if (value != null)
                Member.SetValue(record, value);
        }

        /// <summary>
        /// ContainerMapping overrides this; the base class rejects any inner mapping.
        /// </summary>
        public virtual void AddInnerMapping(Mapping inner)
        {
            throw new InvalidOperationException();
        }
    }
}
