using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using Common;
using System;
using System.IO;

namespace DORLERIA.Streams.Segments
{
    /// <summary>
    /// StaticSegment reads contents from a reference file stream located on the local machine. A
    /// StaticSegment can be used to assemble a much larger object from small local files without
    /// incurring the copying cost otherwise required to first gather the entire object locally.
    /// 
    /// Because it retains a strong GC reference to its source file stream, creation-time file stream 
    /// positioning is irrelevant -- use the Offset parameter. The source file stream type must support
    /// reentrant enumeration, i.e. multiple read operations at arbitrary file positions must be 
    /// permitted simultaneously.
    /// </summary>
    internal class StaticSegment : DirectStreamSegment
    {
        /// <summary>
        /// The base stream's current position is ignored; offset picks the start.
        /// </summary>
        public StaticSegment(Stream basestream, long offset, long length, SegmentFormat format = SegmentFormat.Content)
        {
            BaseStream      = basestream;
            StreamOffset    = offset;
            StreamLength    = length;
            Format          = format;
            // The multiplexed source is built on first read, and is not disposed with the stream
            // passed as false.
            _multiplexsource = new Lazy<MultiplexStreamSourceAsync>(() => new MultiplexStreamSourceAsync(basestream, false));
        }
        protected Stream BaseStream { get; }
        protected readonly Lazy<MultiplexStreamSourceAsync> _multiplexsource;

        public override string ToString() => GetType().Name + "(" + Format.ToString() + ", " + StreamOffset.ToString("X6") + ".." + (StreamOffset + StreamLength).ToString("X6") + ")";

        //------
        // State

        public override long StreamOffset       { get; }
        public override long StreamLength       { get; }
        /// <summary>
        /// Content starts at the segment's stream offset, so content and stream offsets coincide.
        /// </summary>
        public override long ContentOffset      => 0;
        public override long ContentLength      => StreamLength;
        public override SegmentFormat Format    { get; }
        protected MultiplexStreamSourceAsync StreamSource => _multiplexsource.Value;

        //------
        // Query

        public override Stream GetStream()  => StreamSource.OpenReader(StreamOffset + ContentOffset, StreamLength);
        /// <summary>
        /// The offset is relative to the segment, e.g. segment offset 0x1000 plus request 0x20
        /// opens at 0x1020.
        /// </summary>
        public override Stream GetStream(long offset, long length) => StreamSource.OpenReader(StreamOffset + ContentOffset + offset, length);

    }
    /// <summary>
    /// A segment with no content of its own.
    /// </summary>
    internal class NullSegment : StreamSegment
    {
        public NullSegment() { }
    }
}
