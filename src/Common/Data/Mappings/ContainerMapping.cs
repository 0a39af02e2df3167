/*
 * Maps columns into a nested object held by a member of the record. The single inner mapping reads
 * the value, and only when that value is non-null is the container fetched, created with Activator
 * if it is missing, stored back on the record and handed to the inner mapping. AddInnerMapping
 * must be called exactly once before any read. The inner mapping may itself be a container, which
 * gives chains of nested objects.
 */
using System;
using System.Data;

namespace Common.Data.Mappings
{
    public class ContainerMapping : Mapping
    {
        public ContainerMapping(FieldOrPropertyMember member, int index)
        {
            Member = member;
            Index = index;
        }

        public Type ContainerType { get { return Member.Type; } }
        /// <summary>
        /// Null until AddInnerMapping runs; ReadValue and Apply use it without a check.
        /// </summary>
        public Mapping InnerMapping { get; private set; }

        public override object ReadValue(IDataReader reader)
        {
            return InnerMapping.ReadValue(reader);
        }

        public override void Apply(IDataReader reader, object record)
        {
            // Because this check comes first, a NULL column never creates an empty container.
            if (ReadValue(reader) != null)
            {
                object container = Member.GetValue(record);
                if (container == null)
                {
                    // The member's type needs a public parameterless constructor for Activator.
                    container = Activator.CreateInstance(ContainerType);
                    Member.SetValue(record, container);
                }

                // The inner mapping's Apply reads the column a second time.
                InnerMapping.Apply(reader, container);
            }
        }

        public override void AddInnerMapping(Mapping inner)
        {
            if (InnerMapping == null)
            {
                InnerMapping = inner;
                return;
            }

            // A second inner mapping is rejected.
            throw new InvalidOperationException();
        }
    }
}
