/*
 * Chooses the mapping object that copies one result column into a member of a record type. A
 * column whose .NET type equals the member's type, or whose member is object, gets a fixed direct
 * mapping. A few known conversions, such as int to enum or long to decimal, get dedicated
 * mappings. Anything else is looked up among conversions registered at run time, and otherwise
 * rejected. Dotted member paths become chains of container mappings that end in such a column
 * mapping.
 */
using Common.Data.Mappings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Data
{
    public class SqlColumnMappingFactory
    {
        static SqlColumnMappingFactory()
        {
            _directmappings = new()
            {
                { typeof(string), typeof(StringMapping) },
                { typeof(int), typeof(Int32Mapping) },
                { typeof(long), typeof(Int64Mapping) },
                { typeof(DateTime), typeof(DateTimeMapping) },
                { typeof(byte[]), typeof(BinaryMapping) },
                { typeof(decimal), typeof(DecimalMapping) },
                { typeof(double), typeof(DoubleMapping)},
                { typeof(bool), typeof(BooleanMapping)},
                { typeof(Guid), typeof(GuidMapping)}
            };
            // Registered conversions are keyed by "field type -> member type" full names and
            // guarded by a lock; the direct table is only read after construction.
            _transmappings = new() { };
        }

        /// <summary>
        /// Returns the head of the chain, or null for an empty path. For path ["Address","City"],
        /// the first step makes a ContainerMapping for Address on recordtype; the leaf mapping for
        /// City is then looked up on Address's type and added as its inner mapping.
        /// </summary>
        public static Mapping BuildColumnMapping(Type recordtype, string[] path, int index, Type fieldtype)
        {
            // cm keeps the head to return, and om keeps the last mapping so far, to which the next
            // one is attached.
            Mapping om, cm = null;
            om = null;
            for (; 0 != path.Length; path = path.Skip(1).ToArray())
            {
                FieldOrPropertyMember m;
                string name = path[0];
                m = recordtype.GetDataMember(name);

                Mapping nm;
                if (1 < path.Length)
                {
                    nm = new ContainerMapping(m, index);
                    // Later segments are resolved on the type of this member.
                    recordtype = m.Type;
                }
                else
                {
                    nm = BuildColumnMapping(fieldtype, m, index);
                }
                if (null == om)
                {
                    om = cm = nm;
                }
                else
                {
                    om.AddInnerMapping(nm);
                    om = nm;
                }
            }
            return cm;
        }

        public static Mapping BuildColumnMapping(Type fieldtype, FieldOrPropertyMember member, int index)
        {
            Mapping output;
            Type tmember = member.Type;

            // With an object member, the direct table is searched by the column type, so an
            // unsupported column type throws E3533-02.
            if (tmember == fieldtype || tmember == typeof(object))
            {
                Type mt;

                if (_directmappings.TryGetValue(fieldtype, out mt))
                {
                    output = (Mapping)Activator.CreateInstance(mt);
                }
                else
                {
                    throw new NotSupportedException("E3533-02: query applicator data-type [" + fieldtype.FullName + "] was not supported.");
                }
            }
            else if (fieldtype == typeof(int) && tmember.IsEnum)
            {
                output = new EnumMapping(tmember);
            }
            else if (fieldtype == typeof(int) && tmember == typeof(string))
            {
                output = new Int32ToStringMapping();
            }
            else if (fieldtype == typeof(int) && tmember == typeof(bool))
            {
                output = new Int32ToBooleanMapping();
            }
            else if (fieldtype == typeof(long) && tmember == typeof(decimal))
            {
                output = new Int64ToDecimalMapping();
            }
            else if (fieldtype == typeof(DateTime) && tmember == typeof(string))
            {
                output = new DateTimeToStringMapping();
            }
            else
            {
                // Only conversions added through RegisterMapping are found here; null falls
                // through to the error below.
                output = TryGetMapping(fieldtype, tmember);
            }

            if (output == null)
            {
                throw new NotSupportedException("E3533-01: SQL column mapping member [" + member.Name + "] mapping [" + fieldtype.FullName + "] to [" + tmember.FullName + "] was not supported.");
            }

            // Every successful path ends here, so each result carries its member and column index.
            output.Member = member; output.Index = index;
            return output;
        }

        private static Mapping TryGetMapping(Type fieldtype, Type membertype)
        {
            string key = MakeTransKey(fieldtype, membertype);
            Type ct;
            Mapping m = null;
            lock (_transmappings)
            {
                if (_transmappings.TryGetValue(key, out ct))
                {
                    // A new mapping instance is created on every call; the mapping type needs a
                    // public parameterless constructor.
                    m = (Mapping)Activator.CreateInstance(ct);
                }
            }
            return m;
        }

        public static void RegisterMapping(Type dbtype, Type membertype, Type mappingtype)
        {
            string key = MakeTransKey(dbtype, membertype);
            lock (_transmappings)
            {
                // The first registration for a type pair wins; later ones are ignored.
                if (!_transmappings.ContainsKey(key))
                {
                    _transmappings.Add(key, mappingtype);
                }
            }
        }

        private static string MakeTransKey(Type dbtype, Type membertype)
        {
            return dbtype.FullName + " -> " + membertype.FullName;
        }

        private static readonly Dictionary<Type, Type> _directmappings;
        private static readonly Dictionary<string, Type> _transmappings;
    }
}
