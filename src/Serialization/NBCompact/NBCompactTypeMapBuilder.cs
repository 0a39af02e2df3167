/*
 * Builds the tag-to-type map for NBCompactDeserializer by creating one instance of each concrete
 * NBCompactRecord type and reading its Tag.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Serialization.NBCompact
{
    /// <summary>
    /// Builds the tag-to-type map used by the deserializer from the concrete record types.
    /// </summary>
    public static class NBCompactTypeMapBuilder
    {
        public static IReadOnlyDictionary<long, Type> GenerateTypeMap(IEnumerable<Type> types)
        {
            Dictionary<long, Type> map = new Dictionary<long, Type>();
            foreach (Type type in types.Where(t => typeof(NBCompactRecord).IsAssignableFrom(t)).Where(t => !t.IsAbstract))
            {
                NBCompactRecord instance = (NBCompactRecord)Activator.CreateInstance(type);
                // Every type needs a parameterless constructor, and two types with the same Tag
                // make Dictionary.Add throw ArgumentException.
                map.Add(instance.Tag, type);
            }
            return map;
        }

        public static IReadOnlyDictionary<long, Type> GenerateTypeMap(ITypeSet typeset)
        {
            return GenerateTypeMap(typeset.GetTypes());
        }
    }
}
