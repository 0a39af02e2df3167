/*
 * Converts a MasterList to and from a byte array. The layout is the key bytes, sequence, timestamp
 * ticks, a member count with one buffer per member address, then an attachment count followed by
 * the attachments. The reader consumes the fields in exactly the write order, so any change to one
 * side must be mirrored in the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Physical.Serialization;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Serialization
{
    public class MasterListSerializer
    {
        public byte[] Serialize(MasterList argument)
        {
            using (var stream = new MemoryStream())
            using (var writer = new NetworkFrameWriter(stream, leaveOpen: false))
            {
                WriteMasterList(writer, argument);

                return stream.ToArray();
            }
        }

        public MasterList Deserialize(byte[] argument)
        {
            using (var stream = new MemoryStream(argument))
            using (var reader = new NetworkFrameReader(stream, Encoding.UTF8, leaveOpen: false))
            {
                return ReadMasterList(reader);
            }
        }

        private void WriteMasterList(NetworkFrameWriter writer, MasterList argument)
        {
            // The reader takes exactly 32 bytes for the key, so the key's Bytes must be that long
            // for the following fields to line up.
            writer.Write(argument.ConsensusKey.Bytes);
            writer.Write(argument.Sequence);
            writer.Write(argument.Timestamp.Ticks);
            writer.Write(argument.Members.Length);
            // Each address is written as its BAddress buffer and rebuilt on read through
            // NetworkAddressManager.LoadAddress.
            foreach (var networkAddress in argument.Members) writer.WriteBuffer(networkAddress.BAddress);

            writer.Write(argument.Attachments.Length);
            foreach (var attachment in argument.Attachments) WriteAttachment(writer, attachment);
        }

        private MasterList ReadMasterList(NetworkFrameReader reader)
        {
            var members = new List<NetworkAddress>();
            var attachments = new List<AttachParameters>();
            // The key is taken as a fixed 32-byte block, with no length prefix.
            var key = ConsensusKeyFactory.FromBytes(reader.ReadBytes(32));
            var seq = reader.ReadInt64();
            // The ticks are read back as UTC regardless of the original timestamp's kind.
            var timestamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            var number = reader.ReadInt32();

            for (var i = 0; i < number; ++i) members.Add(NetworkAddressManager.LoadAddress(reader.ReadBuffer()));

            number = reader.ReadInt32();

            for (var i = 0; i < number; ++i) attachments.Add(ReadAttachment(reader));

            return new MasterList(key, members.ToArray(), seq, timestamp, attachments.ToArray());
        }

        private void WriteAttachment(NetworkFrameWriter writer, AttachParameters attachment)
        {
            writer.Write((byte)attachment.ActionCode);
            writer.Write(attachment.ContentType);
            // A null Index is written as an empty string, and ReadAttachment turns an empty string
            // back into null, so an empty Index and a null Index both read back as null.
            writer.Write(attachment.Index ?? "");
            writer.WriteBuffer(attachment.Content);
        }

        private AttachParameters ReadAttachment(NetworkFrameReader reader)
        {
            var rval = new AttachParameters();

            // ActionCode travels as a single byte, matching the cast in WriteAttachment.
            rval.ActionCode = (AttachAction)reader.ReadByte();
            rval.ContentType = reader.ReadString();
            rval.Index = reader.ReadString();
            rval.Index = string.IsNullOrEmpty(rval.Index) ? null : rval.Index;
            rval.Content = reader.ReadBuffer();

            return rval;
        }
    }
}
