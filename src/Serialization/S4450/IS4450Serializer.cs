using System.IO;

namespace Serialization.S4450
{
    /// <summary>
    /// Interface of binary serializer.
    /// </summary>
    public interface IS4450Serializer
    {
        /// <summary>
        /// Get the serializer map for this object.
        /// </summary>
        SerializationTagMap Map { get; }
        /// <summary>
        /// Deserialize an object from the binary reader.
        /// </summary>
        /// <param name="reader">Source binary reader.</param>
        /// <returns>Deserialized object.</returns>
        object DeserializeFromReader(BinaryReader reader);
        /// <summary>
        /// Serialize an object to the binary writer.
        /// </summary>
        /// <param name="writer">Destination writer.</param>
        /// <param name="argument">Object to serialize to binary.</param>
        void SerializeToWriter(BinaryWriter writer, object argument);
    }
}
