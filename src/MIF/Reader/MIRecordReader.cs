using Common;
using MIF.Data.RecordSets;
using MIF.Serialization;
using System;
using System.Linq;

namespace MIF.Reader
{
    /// <summary>Reads the value of one column from a record.</summary>
    public static class MIRecordReader
    {
        /// <summary>
        /// Reads the value of <paramref name="field"/> from a record of <paramref name="type"/>. A column without its
        /// accessor (one that has travelled or been cloned) is matched by name against the type's descriptor.
        /// </summary>
        public static object ReadFieldValue(Type type, MIColumn field, object record)
        {
            if (record == null)
            {
                return null;
            }

            var member = field.Accessor as FieldOrPropertyMember
                         ?? MIDescriptorFactory.Instance.GetDescriptor(type).Fields
                                               .FirstOrDefault(c => c.Name == field.Name)?.Accessor as FieldOrPropertyMember;

            if (member == null)
            {
                throw new ArgumentException($"E4106-38: MI field {field.Name.Quote()} was not found in [{type}].");
            }

            return member.GetValue(record);
        }
    }
}
