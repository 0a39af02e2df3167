/*
 * Writes a set of 32-byte keys in one of two forms. Serialize writes them to a stream as a bare
 * run of bytes; the IBinarySerializerMethod members write a varint count followed by the keys
 * inside an S4450 serialization context. The bare form carries no count, so Deserialize stops at
 * the end of the stream or at its count argument, and it rejects a trailing partial key.
 */
using DRATAVEL.Data;
using DRATAVEL.Exceptions;
using Common;
using Serialization.S4450;
using TagMap = Serialization.S4450.TagMap;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DRATAVEL.Serialization
{
    /// <summary>
    /// Serialized a key-set as a data stream, with tags and type lengths omitted.
    /// </summary>
    public class StreamKeySetSerializer : IBinarySerializerMethod
    {
        /// <summary>
        /// Every key in both forms must be exactly this many bytes; nothing else separates one key
        /// from the next.
        /// </summary>
        private const int KeyLength = 32;

        public static void Serialize(StreamKeySet argument, Stream stream)
        {
            // leaveOpen is true, so disposing the writer does not close the caller's stream.
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                SerializeKeys(writer, argument.StreamKeys);
            }
        }

        private static void SerializeKeys(BinaryWriter writer, List<byte[]> argument)
        {
            foreach (byte[] k in argument)
            {
                // Keys before a wrong-sized one have already been written when this throws.
                if (KeyLength != k.Length)
                {
                    throw new ArgumentException("E4296-06: invalid digest size.");
                }
                writer.Write(k);
            }
        }

        public static StreamKeySet Deserialize(Stream stream, int count = int.MaxValue)
        {
            StreamKeySet result;

            // The buffer holds 128 whole keys, and the bytes of a partial key stay at its front
            // between reads.
            byte[] b = new byte[4096];
            result = new StreamKeySet();
            result.StreamKeys = new List<byte[]>();
            int nrd;
            int rem = 0;
            int i;

            // The count is checked only between reads, so each read is limited to the bytes of
            // the keys still asked for.
            while (result.StreamKeys.Count < count)
            {
                // The long cast keeps the byte count from overflowing with the default count.
                // int.MaxValue keys times 32 exceeds int, but Math.Min with the buffer space
                // brings the result back into range. For count 3, with one key read and 8 bytes
                // left over, the limit is min(4088, 56).
                nrd = stream.Read(b, rem, (int)Math.Min(b.Length - rem, (long)(count - result.StreamKeys.Count) * KeyLength - rem));
                if (0 == nrd)
                {
                    // End of stream ends the loop on a key boundary, returning fewer keys than
                    // count if the stream ran short.
                    Check(0 == rem, $"E4296-09: key-set encoding error, {rem} bytes remaining.");
                    break;
                }
                if (0 > nrd)
                {
                    throw new ApplicationException("E4296-06: stream reading error.");
                }
                nrd += rem;
                // Example: 70 bytes in the buffer give keys at 0 and 32, leave i at 64, and carry
                // 6 bytes to the front.
                for (i = 0; KeyLength + i <= nrd; i += KeyLength)
                {
                    result.StreamKeys.Add(b.Extract(i, KeyLength));
                }
                rem = nrd - i;
                Array.Copy(b, i, b, 0, rem);
            }
            return result;
        }

        private static void Check(bool condition, string message = default)
        {
            if (!condition)
            {
                // A null message falls back to a generic one.
                throw new ApplicationException(message ?? "M4296-07: DORLERIA stream key check.");
            }
        }

        void IBinarySerializerMethod.Serialize(SerializationContext context, TagMap.Element e, object value)
        {
            if (value is List<byte[]> keys)
            {
                // Unlike the bare stream form, this form carries its own key count.
                context.Writer.WriteVarInt32(keys.Count);
                SerializeKeys(context.Writer, keys);
            }
            else if (null != value)
            {
                throw new ArgumentException("E4452-08: serializer argument was not accepted.");
            }
            else if (!e.Optional)
            {
                throw new DataElementRequiredException("E4452-09: element required.");
            }
        }

        object IBinarySerializerMethod.Deserialize(SerializationContext context, TagMap.Element element)
        {
            int n = context.Reader.ReadVarInt32();
            List<byte[]> keys = new List<byte[]>();
            // A zero or negative count yields an empty list.
            while (0 < n--)
            {
                keys.Add(context.Reader.ReadBytes(KeyLength));
            }
            return keys;
        }
    }
}
