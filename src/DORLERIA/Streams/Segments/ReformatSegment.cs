/*
 * Wraps another segment and replaces only its Format; content length, compression, protection,
 * stream offset and stream length are read through from the base segment on every access.
 */
using DORLERIA.Streams.Data;

namespace DORLERIA.Streams.Segments
{
    public class ReformatSegment : StreamSegment
    {
        public StreamSegment BaseSegment { get; }

        public override long ContentLength => BaseSegment.ContentLength;

        public override CompressionMethod Compression => BaseSegment.Compression;

        /// <summary>
        /// The only value held here; it defaults to Content.
        /// </summary>
        public override SegmentFormat Format { get; }

        public override ProtectionParameters Protection => BaseSegment.Protection;

        public override long StreamLength => BaseSegment.StreamLength;

        public override long StreamOffset => BaseSegment.StreamOffset;

        public ReformatSegment(StreamSegment other, SegmentFormat format = SegmentFormat.Content)
        {
            BaseSegment = other;
            Format = format;
        }

        public override string ToString() => GetType().Name + "(" + BaseSegment?.ToString() + ")";

    }
}
