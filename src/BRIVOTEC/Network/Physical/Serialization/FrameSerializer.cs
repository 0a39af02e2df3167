/*
 * Converts a frame header to and from a compact binary layout: a 16-bit bitmap, then only the
 * fields whose bits are set, in the fixed order SCN, RCN, flags, control elements, data.
 * WriteFrame builds the bitmap from the fields that hold non-zero or non-empty values, and
 * ReadFrame consumes fields in that same order, so the two orders must change together. Control
 * elements travel as one length-prefixed buffer that is built and parsed element by element
 * through NetworkFrameWriter and NetworkFrameReader. ReadFrame needs a seekable stream, because it
 * compares Position with Length and rewinds Position after a failed read.
 */
using Common;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Routing;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace BRIVOTEC.Network.Physical.Serialization
{
    static class FrameSerializer
    {
        /// <summary>
        /// Returns null both when the stream is already at its end and when reading fails, so null
        /// does not tell the two apart. The control-element sequence is lazy, but AddRange
        /// enumerates it at once, so its parse errors are raised inside the try and handled like
        /// any other read error.
        /// </summary>
        public static FrameHeader ReadFrame(Stream source)
        {
            FrameHeader frame = null ;
            // positon indicating the frame beginning
            long pos = source.Position;
            try
            {
                if (source.Position < source.Length)
                {
                    // leaveOpen is true so that disposing the reader leaves the caller's stream
                    // open for the next frame.
                    using (var reader = new NetworkFrameReader(source, Encoding.UTF8, true))
                    {
                        // Each field below is read only if its bit is set, so a field whose bit is
                        // clear stays at the FrameHeader's initial value.
                        var bitmap = reader.ReadBitmap();
                        frame = new FrameHeader();
                        if ((bitmap & FrameBitmap.SLCN) != 0)
                            frame.SCN = reader.ReadUInt16();
                        if ((bitmap & FrameBitmap.RLCN) != 0)
                            frame.RCN = reader.ReadUInt16();
                        if ((bitmap & FrameBitmap.Flags) != 0)
                            frame.Flags = (FrameFlags)reader.ReadByte();
                        //CEL informaiton
                        if ((bitmap & FrameBitmap.ControlData) != 0)
                            frame.ControlElements.AddRange(DeserializeControlElements(reader.ReadBuffer()));
                        //binary data
                        if ((bitmap & FrameBitmap.Data) != 0)
                        {
                            frame.Data = reader.ReadBuffer();
                            // Data is the exact buffer just read, so DataLength equals its length;
                            // DataOffset is not assigned here.
                            frame.DataLength = frame.Data.Length;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // A BufferIncompleteException, which ReadBuffer throws when a length-prefixed
                // buffer runs past the end of the stream, is not logged. Any other error, such as
                // an unknown control element identifier, is logged as a warning. Both kinds rewind
                // and return null.
                if (!IsExceptionExpected(e))
                {
                    Log.CreateWarning()
                        .WithHeader($"W3965-17: frame reading error [{e.GetType().Name}]:\n{e.ToSummaryString()}")
                        .WithExceptionData(e)
                        .Submit();
                }
                //rewind stream
                source.Position = pos;
                // Because Position was restored to pos, none of a partly read frame is consumed,
                // and the next call starts again at its bitmap.
                frame = null;
            }
            
            return frame;
        }

        static bool IsExceptionExpected(Exception ex)
        {
            return ex is BufferIncompleteException;
        }

        /// <summary>
        /// A field is written only when it holds a value: SCN 0, RCN 0, empty Flags, no control
        /// elements or a DataLength of 0 leave its bitmap bit clear and write no bytes. Of Data,
        /// only the DataLength bytes starting at DataOffset are sent.
        /// </summary>
        public static void WriteFrame(FrameHeader frame, Stream s)
        {
            FrameBitmap bitmap = 0;
            bool s_id      = frame.SCN != 0;
            bool r_id      = frame.RCN != 0;
            bool ctrl_data = 0 < frame.ControlElements.Count;
            bool c_flags   = frame.Flags != 0;
            bool data      = 0 < frame.DataLength;
            // With leaveOpen true, NetworkFrameWriter.Dispose skips the base Dispose, so the
            // stream stays open after this block.
            using (var writer = new NetworkFrameWriter(s, Encoding.UTF8, true))
            {
                //bitmap.
                bitmap |= s_id      ? FrameBitmap.SLCN       : 0;
                bitmap |= r_id      ? FrameBitmap.RLCN       : 0;
                bitmap |= c_flags   ? FrameBitmap.Flags      : 0;
                bitmap |= ctrl_data ? FrameBitmap.ControlData: 0;
                bitmap |= data      ? FrameBitmap.Data       : 0;
                //write elements seqentially
                writer.WriteBitmap(bitmap);
                if (s_id)
                    writer.Write(frame.SCN);
                if (r_id)
                    writer.Write(frame.RCN);
                if (c_flags)
                    writer.Write((byte)frame.Flags);
                if (ctrl_data)
                    writer.WriteBuffer(SerializeControlElements(frame.ControlElements));
                //binary data
                if (data)
                    writer.WriteBuffer(frame.Data, frame.DataOffset, frame.DataLength);
            }
        }

        /// <summary>
        /// The elements are written back to back with no count, so the end of the buffer is the
        /// only end-of-list marker. DeserializeControlElements depends on that marker.
        /// </summary>
        static byte[] SerializeControlElements(IEnumerable<object> arguments)
        {
            using (var stream = new MemoryStream())
            using (var writer = new NetworkFrameWriter(stream, Encoding.UTF8, false))
            {
                foreach (var arg in arguments)
                    writer.WriteControlElement(arg);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// This is a lazy iterator: nothing is parsed until it is enumerated. A truncated or
        /// unknown element then throws during enumeration.
        /// </summary>
        static IEnumerable<object> DeserializeControlElements(byte[] buffer)
        {
            using (var stream = new MemoryStream(buffer))
            using (var reader = new NetworkFrameReader(stream, Encoding.UTF8, false))
            {
                //read all available elements from buffer
                while (stream.Position < stream.Length)
                    yield return reader.ReadControlElement();
            }
        }

    }
}
