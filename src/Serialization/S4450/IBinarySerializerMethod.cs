namespace Serialization.S4450
{
    /// <summary>
    /// Method for custom element serialization.
    /// </summary>
    public interface IBinarySerializerMethod
    {
        /// <summary>
        /// Deserialize an element from the binary reader.
        /// </summary>
        /// <param name="context">Source binary reader.</param>
        /// <param name="element">Element to deserialize from the source.</param>
        /// <returns>Deserialized value from the source.</returns>
        object Deserialize(SerializationContext context, TagMap.Element element);

        /// <summary>
        /// Serialize an object to the binary writer.
        /// </summary>
        /// <param name="context">Destination writer.</param>
        /// <param name="element">Element to serialize to the destination.</param>
        /// <param name="value">Value to serialize to the destination.</param>
        void Serialize(SerializationContext context, TagMap.Element element, object value);
    }
}
