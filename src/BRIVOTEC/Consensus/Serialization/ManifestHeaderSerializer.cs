/*
 * Encodes a manifest header as a message-type byte, a flags byte, and then Action and ContentType,
 * each written only when its bit is set. Bit 0 stands for Action and bit 1 for ContentType.
 * Deserialize mirrors this order, so an absent field reads back as null.
 */
using System.IO;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network.Logical.Serialization;

namespace BRIVOTEC.Consensus.Serialization
{
    public class ManifestHeaderSerializer
    {
        public static void Serialize(ManifestMessageHeader header, Stream destination)
        {
            var flags = 0;

            using (var wp = new MessageWriter(destination, leaveOpen: true))
            {
                flags |= null != header.Action ? 1 : 0;
                flags |= null != header.ContentType ? 1 << 1 : 0;

                wp.Write((byte)KnownMessageType.ManifestHeader);
                wp.Write((byte)flags);

                if (0 != (1 & flags)) wp.Write(header.Action);
                if (0 != (1 << 1 & flags)) wp.Write(header.ContentType);
            }
        }

        public static ManifestMessageHeader Deserialize(Stream source)
        {
            var rval = new ManifestMessageHeader();

            using (var rp = new MessageReader(source, leaveOpen: true))
            {
                var flags = 0;

                // The message-type byte is read and discarded without checking, so any leading
                // byte is accepted.
                rp.ReadByte();
                flags = rp.ReadByte();

                if (0 != (1 & flags)) rval.Action = rp.ReadString();
                if (0 != (1 << 1 & flags)) rval.ContentType = rp.ReadString();
            }

            return rval;
        }
    }
}
