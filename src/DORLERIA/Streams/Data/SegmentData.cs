/*
 * Flattens a read instruction, or a stream section plus a segment, into plain fields. The file
 * offset and length come from the section, along with the format, the protection method (None when
 * the segment has no protection) and the compression. The content offset is shifted by the given
 * segment offset. Only RepositorySegment is accepted: its repository location, content key, stream
 * key and stream range are copied, and any other segment type throws ArgumentException.
 */
using System;
using System.Security.Cryptography;


namespace DORLERIA.Streams.Data
{
    using Common.Segmentation;
    using DORLERIA.Streams.Segments;

    public class SegmentData
    {
        public CompressionMethod Compression;
        public byte[] ContentKey;
        public long FileLength;
        public long FileOffset;
        public SegmentFormat Format;
        public ProtectionMethod Protection;
        public string RepositoryURI;
        public long ContentOffset;
        public long ContentLength;
        public byte[] StreamKey;
        public long StreamLength;
        public long StreamOffset;
        public LocatorData Locator;

        public SegmentData() { }
        /// <summary>
        /// The instruction's file offset and length form the section, and its content offset
        /// becomes the extra shift.
        /// </summary>
        public SegmentData(ReadInstruction<StreamSegment> ri) : this(new StreamSection(ri.FileOffset, ri.Length), ri.ContentOffset, ri.Content) { }
        public SegmentData(StreamSection section, long segmentoffset, StreamSegment segment) : this()
        {
            FileOffset = section.Offset;
            FileLength = section.Length;
            Format = segment.Format;
            Protection = segment.Protection?.Method ?? ProtectionMethod.None;
            Compression = segment.Compression;
            // For example, a segment at content offset 100 with a segment offset of 4096 is
            // recorded at 4196.
            ContentOffset = segment.ContentOffset + segmentoffset;
            ContentLength = segment.ContentLength;
            if (segment is RepositorySegment s_locator)
            {
                RepositoryURI = s_locator.Repository?.Location;
                ContentKey = s_locator.Protection?.ContentKey;
                StreamKey = s_locator.StreamKey;
                StreamOffset = s_locator.StreamOffset;
                StreamLength = s_locator.StreamLength;
            }
            else
                throw new ArgumentException("E4262-34: unable to serialize [" + segment + "].");
            return;
        }
    }
}
