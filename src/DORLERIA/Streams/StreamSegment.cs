using DORLERIA.Diagnostics;
using DORLERIA.Streams.Data;

namespace DORLERIA.Streams
{
    /// <summary>
    /// One piece of content that a segment map places into a stream. The base describes an empty,
    /// unprotected, uncompressed piece of plain content; each kind of segment overrides what it
    /// knows about itself.
    /// </summary>
    public abstract class StreamSegment
    {
        protected StreamSegment()
        {
            ID = ObjectIDFactory.Allocate();
        }

        public int ID { get; }

        public virtual long StreamOffset => 0;
        public virtual long StreamLength => 0;
        public virtual long ContentOffset => 0;
        public virtual long ContentLength => StreamLength;
        public virtual byte[] ContentKey => null;
        public virtual SegmentFormat Format => SegmentFormat.Content;
        public virtual CompressionMethod Compression => CompressionMethod.None;
        public virtual ProtectionParameters Protection => null;

        public override string ToString() => GetType().Name + "(#" + ID.ToString("D4") + ")";
    }

    /// <summary>
    /// A byte range of a stream, given as an offset and a length.
    /// </summary>
    public class StreamSection
    {
        public StreamSection(long offset, long length)
        {
            Offset = offset;
            Length = length;
        }

        public long Offset { get; }
        public long Length { get; }
        public long Limit => Offset + Length;

        public override string ToString() => "[" + Offset.ToString("X6") + ".." + Limit.ToString("X6") + "]";
    }

    /// <summary>
    /// The one live object that stands for a stream digest (see StreamKeyManager), so it can key
    /// dictionaries by reference.
    /// </summary>
    public abstract class StreamKey
    {
        public abstract byte[] Digest { get; }
    }
}
