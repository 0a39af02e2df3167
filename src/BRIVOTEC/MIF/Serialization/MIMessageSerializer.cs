/*
 * Converts ManagementInformationMessage instances to and from wire form. Install registers this
 * serializer under the message's type ID. Deserialize and Serialize reject every other type with
 * NotSupportedException. A message is written as one flag byte, then the content buffer if bit
 * 0x01 is set, then the error string if bit 0x02 is set. The content object is turned into bytes
 * by MISerializer through a memory stream.
 */
using System;
using System.IO;

namespace BRIVOTEC.MIF.Serialization
{
    using BRIVOTEC.MIF.Messages;
    using BRIVOTEC.Network;
    using BRIVOTEC.Network.Abstract;
    using BRIVOTEC.Network.Logical;
    using BRIVOTEC.Network.Logical.Data;
    using BRIVOTEC.Network.Logical.Serialization;
    using BRIVOTEC.Network.Logical.Messages;

    using Common;

    using global::MIF.Serialization;
    using BRIVOTEC.Security.Data;

    public class MIMessageSerializer : IMessageSerializer
    {
        public Message Deserialize(MessageType type, MessageReader reader)
        {
            Message result;

            if (type.TypeID == ManagementInformationMessage.TypeID)
            {
                result = this.DeserializeMessage(reader);
            }
            else
            throw new NotSupportedException($"E4063-01: message-type [{type}] was not supported.");

            return result;
        }

        public void Serialize(MessageWriter writer, Message message)
        {
            ManagementInformationMessage mi_message;

            if ((mi_message = message as ManagementInformationMessage) != null)
            {
                this.SerializeMessage(writer, mi_message);
            }
            else
            throw new NotSupportedException($"E4063-02: message [{message}] serialization not supported.");
        }

        /// <summary>
        /// Maps the management message type ID to this serializer type in the shared registry.
        /// </summary>
        public static void Install()
        {
            MessageTypeRegistry.Instance.Register(
                ManagementInformationMessage.TypeID,
                typeof(MIMessageSerializer));
        }

        private void SerializeMessage(MessageWriter writer, ManagementInformationMessage message)
        {
            int flags = 0;

            // Content set with no error gives flags 0x01; both set give 0x03. Neither set gives
            // 0x00, and only the flag byte is written.
            flags |= (message.Content != null ? 0x01 : 0x00);
            flags |= (message.ErrorMessage == null ? 0x00 : 0x02);
            writer.Write((byte)flags);
            // Content is written before the error text, and DeserializeMessage reads in the same
            // order, so both must change together.
            if ((0x01 & flags) != 0) writer.WriteBuffer(this.SerializeContent(message.Content));
            if ((0x02 & flags) != 0) writer.Write(message.ErrorMessage);
        }

        private Message DeserializeMessage(MessageReader reader)
        {
            // Fields whose bit is clear stay null on the new message.
            int flags = reader.ReadByte();
            ManagementInformationMessage message = new();

            if ((0x01 & flags) != 0) message.Content = this.DeserializeContent(reader.ReadBuffer());
            if ((0x02 & flags) != 0) message.ErrorMessage = reader.ReadString();

            return message;
        }

        /// <summary>
        /// A new MISerializer and stream are used per call. ToArray copies the bytes out before the
        /// stream is disposed.
        /// </summary>
        private byte[] SerializeContent(object content)
        { 
            using (var output = new MemoryStream())
            {
                new MISerializer().Serialize(content, output);
                return output.ToArray();
            }
        }

        private object DeserializeContent(byte[] bytes)
        { 
            using (var input = new MemoryStream(bytes))
            { 
                return new MISerializer().Deserialize(input);
            }
        }
    }
}
