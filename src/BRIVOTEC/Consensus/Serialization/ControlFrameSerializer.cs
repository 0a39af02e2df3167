/*
 * Encodes control request and response headers as a type byte, a flags byte saying which optional
 * strings follow, and those strings in flag-bit order. Deserialize reads the two bytes, picks the
 * header type and reads only the strings whose bits are set. The stream is left open on both
 * sides.
 */
using System;
using System.IO;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network.Physical.Serialization;

namespace BRIVOTEC.Consensus.Serialization
{
    public static class ControlFrameSerializer
    {
        public static void Serialize(Stream destination, object argument)
        {
            var flags = 0;

            using (var writer = new NetworkFrameWriter(destination, leaveOpen: true))
            {
                if (argument is ControlRequestHeader request)
                {
                    writer.Write((byte)ControlHeaderType.RequestHeader);

                    // A null Action is encoded by a clear bit 0 with no string, so it reads back
                    // as null.
                    flags |= null != request.Action ? 1 : 0;

                    writer.Write((byte)flags);
                    if (0 != (1 & flags)) writer.Write(request.Action);
                }
                else if (argument is ControlResponseHeader response)
                {
                    writer.Write((byte)ControlHeaderType.ResponseHeader);

                    flags |= null != response.ErrorMessage ? 1 : 0;
                    // Bit 0 marks ErrorMessage and bit 1 marks ContentType. For example, a null
                    // ErrorMessage with a set ContentType gives flags 2, and only ContentType is
                    // written.
                    flags |= null != response.ContentType ? 1 << 1 : 0;

                    writer.Write((byte)flags);
                    if (0 != (1 & flags)) writer.Write(response.ErrorMessage);
                    if (0 != (1 << 1 & flags)) writer.Write(response.ContentType);
                }
                else
                    throw new NotSupportedException($"E4772-05: CCCI frame argument [{argument}] was not supported.");
            }
        }

        public static object Deserialize(Stream source)
        {
            using (var reader = new NetworkFrameReader(source, leaveOpen: true))
            {
                var kind = reader.ReadByte();
                // The flags byte is read before the type is checked, so an unknown type still
                // consumes two bytes before throwing.
                var flags = reader.ReadByte();

                switch (kind)
                {
                    case (byte)ControlHeaderType.RequestHeader:
                        {
                            var rval = new ControlRequestHeader();

                            if (0 != (1 & flags)) rval.Action = reader.ReadString();

                            return rval;
                        }
                    case (byte)ControlHeaderType.ResponseHeader:
                        {
                            var rval = new ControlResponseHeader();

                            // Strings are read in the same bit order as written; with flags zero,
                            // nothing more is read.
                            if (flags != 0)
                            {
                                if (0 != (1 & flags)) rval.ErrorMessage = reader.ReadString();
                                if (0 != (1 << 1 & flags)) rval.ContentType = reader.ReadString();
                            }

                            return rval;
                        }
                    // The unknown type byte is shown as two hex digits.
                    default: throw new NotSupportedException($"E4772-04: CCCI frame type {kind:X2} was not supported.");
                }
            }
        }
    }
}
