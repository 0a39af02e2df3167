using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Common;

namespace Serialization.S4450
{
    /// <summary>
    /// The tags of a type set. A TypeSetSerialization attribute on the type-set class in its version
    /// form gives the version (written as a header when major or minor is not zero) and the first
    /// tag of the set's own types; in its subset form it adds the types of another type set from
    /// the tag it gives. Each listed type takes the next tag in list order; concrete classes get a
    /// descriptor. The elements of a type are its public writable instance fields and properties
    /// that are not [NonSerialized], tagged 1..n in declaration order, base class first.
    /// </summary>
    public class SerializationTagMap
    {
        private readonly Dictionary<Type, TagMap.Descriptor> _bytype = new Dictionary<Type, TagMap.Descriptor>();
        private readonly Dictionary<int, TagMap.Descriptor> _bytag = new Dictionary<int, TagMap.Descriptor>();
        private readonly ITypeSet _typeset;

        public bool HasVersion
        {
            get;
        }

        public int VersionMajor
        {
            get;
        }

        public int VersionMinor
        {
            get;
        }

        public SerializationTagMap(ITypeSet typeset)
        {
            _typeset = typeset;
            var attributes = typeset.GetType().GetCustomAttributes<TypeSetSerializationAttribute>(false).ToList();
            var version = attributes.FirstOrDefault(a => null == a.TypeSetType);
            if (null != version)
            {
                VersionMajor = version.VersionMajor;
                VersionMinor = version.VersionMinor;
                HasVersion = 0 != VersionMajor || 0 != VersionMinor;
            }
            AddTypes(typeset.GetTypes(), version?.TagRangeBegin ?? 1);
            foreach (var subset in attributes.Where(a => null != a.TypeSetType))
            {
                AddTypes(((ITypeSet)Activator.CreateInstance(subset.TypeSetType)).GetTypes(), subset.TagRangeBegin);
            }
        }

        /// <summary>
        /// Throws for a type that the map does not hold.
        /// </summary>
        public TagMap.Descriptor GetDescriptor(Type type)
            => _bytype.TryGetValue(type, out var descriptor)
                ? descriptor
                : throw new ArgumentException("E4450-22: type [" + type.FullName + "] is not in serialization type set [" + _typeset.GetType().Name + "].");

        /// <summary>
        /// Null for a tag that the map does not hold.
        /// </summary>
        public TagMap.Descriptor GetDescriptor(int tag)
            => _bytag.TryGetValue(tag, out var descriptor) ? descriptor : null;

        private void AddTypes(IEnumerable<Type> types, int tag)
        {
            foreach (var type in types)
            {
                if (type.IsClass && !type.IsAbstract)
                {
                    if (_bytag.ContainsKey(tag) || _bytype.ContainsKey(type))
                        throw new Exceptions.InvalidTagException("E4450-23: type [" + type.FullName + "] or its tag " + tag + " is given twice in serialization type set [" + _typeset.GetType().Name + "].");
                    var descriptor = new TagMap.Descriptor(type, tag, GetElements(type));
                    _bytag.Add(tag, descriptor);
                    _bytype.Add(type, descriptor);
                }
                tag++;
            }
        }

        private static IEnumerable<TagMap.Element> GetElements(Type type)
        {
            var members = type.GetDataMembersInDeclaredOrder()
                .Where(m => !m.IsReadOnly
                         && !(m.Info is FieldInfo f && (f.IsInitOnly || f.IsNotSerialized))
                         && !(m.Info is PropertyInfo p && 0 < p.GetIndexParameters().Length));
            return members.Select((m, i) => new TagMap.Element(m, i + 1));
        }
    }
}
