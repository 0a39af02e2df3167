/*
 * Supplies the S4450 serializer base with its tag map, built once from CUBE4711ReplicationTypeSet
 * by a thread-safe static Lazy and shared by every instance.
 */
using DRATAVEL.Configuration.Interfaces;
using Serialization.S4450;
using System;
using Common;

namespace DRATAVEL.Replication
{
    public class CUBE4711ReplicationSerializer : S4450SerializerBase
    {
        public override SerializationTagMap Map { get { return _tagmap.Value; } }

        private static SerializationTagMap ValidateTagMap()
        {
            return new SerializationTagMap(new CUBE4711ReplicationTypeSet());
        }

        /// <summary>
        /// Reading Map forces the Lazy, so calling this builds the shared tag map now instead of on
        /// first serialization.
        /// </summary>
        public static void Initialize() { var map = (new CUBE4711ReplicationSerializer()).Map; }

        private static readonly Lazy<SerializationTagMap> _tagmap
                            = new Lazy<SerializationTagMap>(ValidateTagMap);
    }
}
