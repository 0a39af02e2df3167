/*
 * BinaryWriter and BinaryReader variants that use UTF-8, leave the underlying stream open on
 * dispose, and add length-prefixed byte buffers, variable-length integers and tick-based
 * timestamps.
 */
using Common;
using System;
using System.IO;
using System.Text;

namespace DORLERIA.Streams.Serialization
{
    public class SerializationWriter : BinaryWriter
    {
        public SerializationWriter(Stream output) : base(output, Encoding.UTF8, true)
        {
        }
        public void WriteBuffer(byte[] argument)
        {
            // A 7-bit encoded length, then the bytes; a null array throws.
            Write7BitEncodedInt(argument.Length);
            Write(argument, 0, argument.Length);
        }
        public void WriteVarInteger(long value)
        {
            // Scratch space for one encoded value; only the returned length is written.
            byte[] buffer = new byte[12];
            int length = IntegerEncoding.Encode(value, buffer);
            Write(buffer, 0, length);
        }
        public void WriteDateTime(DateTime argument)
        {
            Write(argument.Ticks);
        }
    }
    public class SerializationReader : BinaryReader
    {
        public SerializationReader(Stream stream) : base(stream, Encoding.UTF8, true)
        {
        }
        public byte[] ReadBuffer()
        {
            return ReadBytes(Read7BitEncodedInt());
        }
        public long ReadVarInteger()
        {
            return IntegerEncoding.Decode(() => ReadByte());
        }
        public DateTime ReadDateTime()
        {
            // Any Kind given to WriteDateTime is lost: values always come back as UTC.
            return new DateTime(ReadInt64(), DateTimeKind.Utc);
        }
    }
}
