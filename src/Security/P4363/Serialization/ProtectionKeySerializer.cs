using Common;
using System;
using System.IO;
using System.Linq;

namespace Security.P4363.Serialization
{
    /// <summary>
    /// Serialize and deserialize protection key-material to/from binary cryptograms.
    /// </summary>
    public class ProtectionKeySerializer
    {
        /// <summary>
        /// Serialize a protection key to a binary cryptogram.
        /// </summary>
        /// <param name="argument">protection key-material instance.</param>
        /// <returns>output keysafe buffer.</returns>
        public static Byte[] SerializeKeyMaterial(ProtectionKeyMaterial argument)
        {
            using (MemoryStream m = new MemoryStream())
            using (Writer writer = new Writer(m))
            {
                // Layout: one version byte, a 7-bit length, then the key bytes. Example: a 32-byte
                // key gives 01 20 followed by the 32 bytes, 34 bytes in all.
                writer.Write((Byte)1);
                writer.WriteBuffer(argument.EncryptionKey);
                return m.ToArray();
            }
        }

        /// <summary>
        /// Deserialize a protection key from a binary cryptogram.
        /// </summary>
        /// <param name="argument">input keysafe buffer.</param>
        /// <returns>protection key-material.</returns>
        public static ProtectionKeyMaterial DeserializeKeyMaterial(Byte[] argument)
        {
            ProtectionKeyMaterial result = new ProtectionKeyMaterial();
            using (MemoryStream m = new MemoryStream(argument))
            using (Reader reader = new Reader(m))
            {
                // The version byte is read but not compared.
                reader.ReadByte();
                result.EncryptionKey = reader.ReadBuffer();
                return result;
            }
        }


        /// <summary>
        /// Specialized binary stream writer.
        /// </summary>
        private class Writer
            : BinaryWriter
        {
            /// <summary>
            /// Create a new binery stream writer instance.
            /// </summary>
            /// <param name="s">output stream.</param>
            public Writer(Stream s)
                : base(s, System.Text.Encoding.UTF8, true) { }

            /// <summary>
            /// Embed a byte array into an output stream.
            /// </summary>
            /// <param name="argument">input byte array.</param>
            public void WriteBuffer(Byte[] argument)
            {
                // Lengths under 128 take one byte; 300 takes two, AC 02.
                Write7BitEncodedInt(argument.Length);
                Write(argument, 0, argument.Length);
            }
        }

        /// <summary>
        /// Specialized binary stream reader.
        /// </summary>
        private class Reader
            : BinaryReader
        {
            /// <summary>
            /// Create a new binary stream reader instance.
            /// </summary>
            /// <param name="s">input stream.</param>
            public Reader(Stream s)
                : base(s, System.Text.Encoding.UTF8,true) { }

            /// <summary>
            /// Extract a byte array from an input stream.
            /// </summary>
            /// <returns>extracted byte array.</returns>
            public Byte[] ReadBuffer()
            {
                // ReadBytes returns a shorter array on truncated input instead of throwing.
                return ReadBytes(Read7BitEncodedInt());
            }
        }
    }
}
