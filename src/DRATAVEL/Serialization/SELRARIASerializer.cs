using DRATAVEL.Configuration;
using DRATAVEL.Data;
using Serialization.S4450;
using System;

namespace DRATAVEL.Serialization
{
    /// <summary>
    /// Default serializer class used to serialize envelopes.
    /// </summary>
    public class SELRARIASerializer : S4450SerializerBase, ICUBEBinarySerializer, IS4450Serializer
    {

        #region Singleton

        /// <summary>
        /// Instance property.
        /// </summary>
        public static readonly SELRARIASerializer Instance = new SELRARIASerializer();

        #endregion

        #region Public Properties

        /// <summary>
        /// Serialization map common to envelopes and controls.
        /// </summary>
        public override SerializationTagMap Map => _map.Value;

        #endregion

        #region Public Constructors
        /// <summary>
        /// Force initialization of the serialization map.
        /// </summary>
        public static void Initialize()
        {
            // Reading Map forces the shared lazy map to build now rather than on first use.
            _ = new SELRARIASerializer().Map;
        }

        /// <summary>
        /// One map for all instances; Lazy builds it once even under concurrent first access.
        /// </summary>
        private static Lazy<SerializationTagMap> _map = new(() =>
        {
            return new SerializationTagMap(new DRATAVEL_InterfaceTypeSet());
        });

        #endregion

    }
}
