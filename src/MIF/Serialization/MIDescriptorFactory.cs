/*
 * Builds and caches, for each CLR type, the record descriptor that lists which members are
 * serialized as columns and with which data type and display settings. GetDescriptor checks the
 * cache under a lock; on a miss it reflects over the type's data members, keeps the writable ones
 * without NonSerialized, and maps each to a column. A member type that has no data-type mapping
 * makes the whole build throw, and then nothing is cached for that type.
 */
using Common;
using MIF.Data.Attributes;
using MIF.Data.RecordSets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MIF.Serialization
{
    public class MIDescriptorFactory
    {
        public static MIDescriptorFactory Instance => _instance.Value;
        private readonly static Lazy<MIDescriptorFactory> _instance = new Lazy<MIDescriptorFactory>(() => new MIDescriptorFactory());

        private readonly Dictionary<Type, MIRecordDescriptor> _cache;

        public MIDescriptorFactory()
        {
            _cache = [];
        }

        public MIRecordDescriptor GetDescriptor(Type type)
        {
            MIRecordDescriptor descriptor;
            // Building inside the lock means concurrent first requests for the same type build it
            // once. A build that throws leaves the cache unchanged, so the next call tries again.
            lock (_cache)
            {
                // record descriptor of given type
                if (!_cache.TryGetValue(type, out descriptor))
                {
                    descriptor = BuildRecordDescriptor(type);
                    _cache.Add(type, descriptor);
                }
            }
            return descriptor;
        }

        /// <summary>
        /// Creates MIRecordDescriptor for given type
        /// </summary>
        private MIRecordDescriptor BuildRecordDescriptor(Type type)
        {
            return new MIRecordDescriptor()
            {
                RecordType = type,
                Fields = type.GetDataMembers()
                .Where(e => !e.IsReadOnly && ShouldBeSerialized(e))
                .Select(ConvertColumn)
                .ToList()
            };
        }
        private bool ShouldBeSerialized(FieldOrPropertyMember e)
        {
            return e.Info.GetCustomAttribute<NonSerializedAttribute>() == null;
        }
        private MIColumn ConvertColumn(FieldOrPropertyMember member)
        {
            var column = new MIColumn();
            column.Name = member.Name;
            column.Accessor = member;
            // convert data-type
            if (!ConvertDataType(member.Type, out column.DataType))
            {
                throw new NotSupportedException($"E4096-05: MI data-type [{member.Type}] member [{member.DeclaringType.FullName}.{member.Name}] was not supported.");
            }
            // pick-up column descriptor, if any
            var cd = member.Info.GetCustomAttribute<ColumnDescriptorAttribute>();
            // When a ColumnDescriptor is present, it alone sets the template, visibility,
            // alignment, label and width, and MICellTemplate and MIColumnHidden attributes are
            // ignored.
            if (null != cd)
            {
                column.CellTemplate = cd.CellTemplate;
                // Adds Hidden only when the descriptor says the column is not visible by default,
                // and leaves the other flags as they are.
                column.Flags |= cd.IsVisibleByDefault ? 0 : MIColumnFlags.Hidden;
                column.TextAlign = cd.TextAlign;
                column.LabelRID = cd.Label;
                column.Width = cd.Width;
            }
            else
            {
                // derive cell-template
                column.CellTemplate = ExtractCellTemplate(member);
                column.Flags |= member.Info.GetCustomAttribute<MIColumnHiddenAttribute>() == null ? 0 : MIColumnFlags.Hidden;
            }
            // return column
            return column;
        }
        private string ExtractCellTemplate(FieldOrPropertyMember member)
        {
            var cta = member.Info.GetCustomAttribute<MICellTemplateAttribute>();
            return cta?.TemplateKey;
        }
        /// <summary>
        /// Value types must match exactly, so nullable types such as int?, enums, float and decimal
        /// stay Unspecified and return false. For reference types, anything assignable to
        /// IEnumerable&lt;string&gt;, such as List&lt;string&gt; or string[], maps to
        /// MI_STRING_LIST, and any Exception subclass maps to MI_EXCEPTION.
        /// </summary>
        private bool ConvertDataType(Type type, out MIDataType result)
        {
            result = MIDataType.Unspecified;
            if (type.IsValueType)
            {
                // compare value types first
                if (type == typeof(int))
                {
                    result = MIDataType.MI_INT32;
                }
                else if (type == typeof(long))
                {
                    result = MIDataType.MI_INT64;
                }
                else if (type == typeof(DateTime))
                {
                    result = MIDataType.MI_DATETIME;
                }
                else if (type == typeof(bool))
                {
                    result = MIDataType.MI_BOOLEAN;
                }
                else if (type == typeof(double))
                {
                    result = MIDataType.MI_DOUBLE;
                }
                else if (type == typeof(TimeSpan))
                {
                    result = MIDataType.MI_TIMESPAN;
                }
            }
            else if (type == typeof(string))
            {
                result = MIDataType.MI_STRING;
            }
            else if (type == typeof(byte[]))
            {
                result = MIDataType.MI_BINARY;
            }
            else if (typeof(IEnumerable<string>).IsAssignableFrom(type))
            {
                result = MIDataType.MI_STRING_LIST;
            }
            else if (typeof(Exception).IsAssignableFrom(type))
            {
                result = MIDataType.MI_EXCEPTION;
            }
            return result != MIDataType.Unspecified;
        }
    };
}
