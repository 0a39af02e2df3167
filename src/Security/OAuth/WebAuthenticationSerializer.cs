using Common;
using System;
using System.IO;
using System.Text;

namespace Security.OAuth
{
    /// <summary>
    /// Serialize and de-serialize web service transmissions.
    /// </summary>
    public class WebAuthenticationSerializer
    {
        /// <summary>
        /// Serialize an access-token to a byte array.
        /// </summary>
        /// <param name="token">access-token.</param>
        /// <returns>serialized access-token.</returns>
        public Byte[] SerializeToken(AccessToken token)
        {
            using (MemoryStream m = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(m, Encoding.UTF8))
            {
                SerializeToken(writer, token);
                return m.ToArray();
            }
        }

        /// <summary>
        /// Deserialize an access-token from an input stream.
        /// </summary>
        /// <param name="source">source stream.</param>
        /// <returns>access-token.</returns>
        /// <exception cref="NotSupportedException">The access-token format is not supported.</exception>
        public AccessToken DeserializeToken(Stream source)
        {
            // Fields without a tag keep their defaults. A missing ExpiresIn leaves 0, which the
            // token manager treats as never expiring.
            AccessToken result = new AccessToken();
            // Disposing the reader also closes source.
            using (BinaryReader reader= new BinaryReader(source, Encoding.UTF8))
            {
                for (; ; )
                {
                    // A stream that ends before the EndOfRecord tag throws EndOfStreamException.
                    ElementTag tag = ReadTag(reader);
                    if (ElementTag.EndOfRecord == tag) break;
                    else if (ElementTag.Token == tag) result.access_token = reader.ReadString();
                    else if (ElementTag.ExpiresIn == tag) result.expires_in = reader.ReadInt32();
                    else throw new NotSupportedException("E4286-13: element tag "+tag.ToString()+" was not accepted.");
                }
            }
            return result;
        }

        /// <summary>
        /// Embed an access-token instance to the binary output stream.
        /// </summary>
        /// <param name="writer">binary output writer.</param>
        /// <param name="token">access-token.</param>
        private void SerializeToken(BinaryWriter writer, AccessToken token)
        {
            // Each field is a one-byte tag followed by its value, and the record ends with tag 0.
            // Example: token "ab" with expires_in 3600 is written as 01 02 61 62 02 10 0E 00 00
            // 00, then 00 for the end tag.
            if (token.access_token != null)
            {
                WriteTag(writer, ElementTag.Token);
                writer.Write(token.access_token);
            }
            // Zero is left out, and it reads back as 0 anyway.
            if (token.expires_in != 0)
            {
                WriteTag(writer, ElementTag.ExpiresIn);
                writer.Write(token.expires_in);
            }
            WriteTag(writer, ElementTag.EndOfRecord);
        }

        private void WriteTag(BinaryWriter writer, ElementTag tag)
        {
            writer.Write((Byte)tag);
        }

        private ElementTag ReadTag(BinaryReader reader)
        {
            return (ElementTag)reader.ReadByte();
        }

        /// <summary>
        /// These byte values are the wire format; renumbering breaks tokens that were already
        /// serialized.
        /// </summary>
        private enum ElementTag
        {
            EndOfRecord = 0,
            Token = 1,
            ExpiresIn = 2
        }
    }
}
