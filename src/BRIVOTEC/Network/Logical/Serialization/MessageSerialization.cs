/*
 * Converts between typed Message objects and RelayMessage envelopes whose body is a serialized
 * stream. Serializing picks a serializer from the message's type, writes into a RelayStream marked
 * for serializer use, and wraps that stream through CreateRelayMessage. Deserializing reads the
 * body with the serializer for the envelope's type and then copies the routing header fields back
 * from the envelope. Serializers are resolved on each call through MessageTypeRegistry by type id
 * and created with Activator, so each registered type needs a public parameterless constructor and
 * must implement IMessageSerializer.
 */
using System;
using Common;

using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;

namespace BRIVOTEC.Network.Logical.Serialization
{
    public static class MessageSerialization
    {
        /// <summary>
        /// Serializes a Message into a payload expected by relaying
        /// hosts to move the payload into an adapter frame/packet (DATA transfer).
        /// </summary>
        /// <param name="message">Message to serialize.</param>
        public static RelayMessage SerializeMessage(Message message)
        {
            RelayMessage relay;

            // A message that is already a RelayMessage is returned unchanged, so relaying an
            // envelope does not wrap it a second time.
            if (message is RelayMessage rm)
            {
                relay = rm;
            }
            else
            {
                relay = NetworkMessageFactory.CreateRelayMessage(message);
            }

            return relay;
        }

        /// <summary>
        /// Deserialize the supplied relay message using serializers
        /// registered for this execution.
        /// </summary>
        /// <param name="argument">Network parcel with relay payload.</param>
        /// <returns>Returns a message deserialized at the end point.</returns>
        public static Message DeserializeMessage(RelayMessage argument)
        {
            Message result;
            IMessageSerializer serializer = SelectSerializer(argument.Type);

            // Passing true for leaveOpen keeps argument.Body open after the reader is disposed.
            using (MessageReader reader = new MessageReader(argument.Body, true))
            {
                result = serializer.Deserialize(argument.Type, reader);
            }

            // The serializer restores only the body. Header fields such as Sender, Timestamp and
            // Hop come from the envelope and overwrite whatever the serializer set.
            result.Sender = argument.Sender;
            result.Recipient = argument.Recipient;
            result.Timestamp = argument.Timestamp;
            result.RequestTimestamp = argument.RequestTimestamp;
            result.AuthenticationData = argument.AuthenticationData;
            result.Hop = argument.Hop;

            return result;
        }

        public static RelayStream SerializeToStream(Message message)
        {
            RelayStream rs;
            IMessageSerializer serializer = SelectSerializer(message);

            rs = new RelayStream();
            rs.ForSerializer = true;

            // The writer leaves rs open, so it can still be flushed and returned after the writer
            // is disposed.
            using (MessageWriter writer = new MessageWriter(rs, true))
            {
                serializer.Serialize(writer, message);
            }

            rs.Flush();
            return rs;
        }


        public static IMessageSerializer SelectSerializer(Message message)
        {
            return SelectSerializer(MessageClass.GetMessageType(message));
        }

        public static IMessageSerializer SelectSerializer(MessageType mt)
        {
            IMessageSerializer result = null;
            // A type id with no registry entry leaves result null and ends in the
            // NotSupportedException. For example, TypeID 0x2A produces the text "typeid 0x002A".
            Type type = MessageTypeRegistry.Instance.Lookup(mt.TypeID);

            if (type != null)
            {
                result = (IMessageSerializer)Activator.CreateInstance(type);
            }

            if (result == null)
            {
                throw new NotSupportedException("E3988-02: serializer for typeid 0x" + mt.TypeID.ToString("X4") + " was not found.");
            }

            return result;
        }
    }
}
