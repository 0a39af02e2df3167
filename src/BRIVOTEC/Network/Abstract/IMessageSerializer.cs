using BRIVOTEC.Network.Logical.Serialization;

namespace BRIVOTEC.Network.Abstract
{
    /// <summary>
    /// Converts messages to and from the wire format.
    /// </summary>
    public interface IMessageSerializer
    {
        /// <summary>
        /// Given a writer, writes the content of a message to serialize the content of the message
        /// </summary>
        /// <remarks>The message must validate the writer by type</remarks>
        void Serialize(MessageWriter writer, Message message);
        /// <summary>
        /// Rebuilds a message of the given type from the reader.
        /// </summary>
        Message Deserialize(Logical.Data.MessageType type, MessageReader reader);
    }
}
