/*
 * Converts an authentication frame to and from a compact wire form: a leading byte, then a bitmask
 * of which fields are present, then only those fields in a fixed order. The public stream methods
 * wrap the private writer and reader methods. Serialize builds the whole frame in a memory buffer
 * before copying it to the target stream, while Deserialize reads straight from the given stream.
 */
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Security.Data;
using Serialization.S4450;
using System;
using System.IO;

namespace BRIVOTEC.Security
{
    public class AuthenticationSerializer
    {
        public static void Serialize(AuthenticationFrame data, Stream s)
        {
            using (var buffer = new MemoryStream())
            using (var w = new NetworkFrameWriter(buffer, true))
            {
                Serialize(data, w);
                // Rewind to the first written byte so CopyTo sends the frame from its start.
                buffer.Position = 0L;
                buffer.CopyTo(s);
            }
        }

        public static AuthenticationFrame Deserialize(Stream s)
        {
            var data = new AuthenticationFrame();
            using (var r = new NetworkFrameReader(s, true))
                data = Deserialize(r);
            return data;
        }

        private static void Serialize(AuthenticationFrame data, NetworkFrameWriter writer)
        {
            // Bit 0 marks ProtocolID, bit 1 ProtocolData, bit 2 Disposition and bit 3
            // ErrorMessage; a zero number or null field sets no bit and is not written, so it
            // reads back as the default. Example: ProtocolID 0, data present, Disposition 1 and no
            // message give 0b0110 = 6.
            var bitmask = 0;
            bitmask |= (data.ProtocolID != 0) ? (1 << 0) : 0;
            bitmask |= (data.ProtocolData != null) ? (1 << 1) : 0;
            bitmask |= (data.Disposition != 0) ? (1 << 2) : 0;
            bitmask |= (data.ErrorMessage != null) ? (1 << 3) : 0;

            // The leading byte 2 goes before the mask; the reader consumes it without looking at
            // its value.
            writer.Write((byte)2);
            writer.WriteVarInt32(bitmask);
            if ((bitmask & (1 << 0)) != 0)
                writer.WriteVarInt32(data.ProtocolID);
            if ((bitmask & (1 << 1)) != 0)
                writer.WriteBuffer(data.ProtocolData);
            if ((bitmask & (1 << 2)) != 0)
                writer.WriteVarInt32(data.Disposition);
            if ((bitmask & (1 << 3)) != 0)
                writer.Write(data.ErrorMessage);
        }
        
        private static AuthenticationFrame Deserialize(NetworkFrameReader reader)
        {
            var data = new AuthenticationFrame();
            reader.ReadByte();
            var bitmask = reader.ReadVarInt32();
            // Fields are read in the same order and under the same bits as written, and a clear
            // bit leaves that field at its default.
            if ((bitmask & (1 << 0)) != 0)
                data.ProtocolID = reader.ReadVarInt32();
            if ((bitmask & (1 << 1)) != 0)
                data.ProtocolData = reader.ReadBuffer();
            if ((bitmask & (1 << 2)) != 0)
                data.Disposition = reader.ReadVarInt32();
            if ((bitmask & (1 << 3)) != 0)
                data.ErrorMessage = reader.ReadString();
            return data;
        }
    }
}
