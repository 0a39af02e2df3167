/*
 * Segment backed by an in-memory byte array: its stream and content lengths both equal the array
 * length, its offset stays 0, and streams over the whole array or a slice come from the pooled
 * CacheStreamManager.
 */
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using System;
using System.IO;

namespace DORLERIA.Streams.Segments
{
    public class BufferSegment : DirectStreamSegment
    {
        public BufferSegment(byte[] buffer, SegmentFormat format = SegmentFormat.Content)
        {
            Buffer = buffer;
            StreamLength = buffer.Length;
            Format = format;
        }

        public byte[] Buffer { get; }

        public override long ContentLength => StreamLength;

        public override SegmentFormat Format { get; }

        public override long StreamLength { get; }

        public override long StreamOffset { get; }

        /// <summary>
        /// A 4096-byte buffer shows its length as 001000.
        /// </summary>
        public override string ToString() => GetType().Name + "(#" + ID.ToString("D4") + ", " + StreamLength.ToString("X6") + ")";

        //------
        // Query

        public override Stream GetStream() => CacheStreamManager.Instance.Allocate(Buffer);
        public override Stream GetStream(long offset, long length) => CacheStreamManager.Instance.Allocate(Buffer, offset, length);

    }
}
