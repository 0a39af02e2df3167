/*
 * BER serializer for ECIC elements, built on the type set below.
 */
namespace Security.ECIC
{
    using Common;
    using Security.Interfaces;
    using Security.Methods;
    using Security.Serialization;
    
    using BER = global::Serialization.BER;

    internal class ECICBERSerializer: BER.BERSerializer, ISecurityProtocolSerializer
    {
        public ECICBERSerializer() : base(_types)
        {
        }

        /// <summary>
        /// Static, so it is built once and is ready before any constructor passes it to base.
        /// </summary>
        static BER.BERSerializationTypeCollection _types = new BER.BERSerializationTypeCollection(new ECICNetworkTypeSet());

    }
}
