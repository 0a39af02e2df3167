using System;

namespace Serialization.BER
{
    /// <summary>
    /// Interface for BERNode.SERIALIZE events.
    /// </summary>
    public interface IBERSerializerContext
    {
        /// <summary>
        /// Deserialize an object from data within a BER node.
        /// </summary>
        /// <param name="node">Source BER node.</param>
        /// <returns>Deserialized object.</returns>
        object DeserializeFromNode(BERNode node);
        /// <summary>
        /// Serialize an object instance into a BER node.
        /// </summary>
        /// <param name="m">Object to serialize.</param>
        /// <returns>BER node for the object.</returns>
        BERNode SerializeToNode(object m);
    }
}
