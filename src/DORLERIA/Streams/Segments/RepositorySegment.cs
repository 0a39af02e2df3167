/*
 * Describes a segment held in a repository: its keys, offsets, lengths, format, compression and
 * protection, plus the repository that holds it. One constructor builds it from deserialized
 * SegmentData; the other copies an existing segment but points it at a different stream key and
 * offset.
 */
using Common;
using DORLERIA.Streams.Data;

namespace DORLERIA.Streams.Segments
{
    public class RepositorySegment : StreamSegment
    {
        //=======
        // Fields

        public byte[] StreamKey;

        //===========
        // Constructor

        public RepositorySegment(IRepositoryLocator repository, SegmentData sdata)
        {
            Format          = sdata.Format;
            // A repository is required; null throws ArgumentNullException.
            Repository      = repository ?? throw new System.ArgumentNullException(nameof(repository));
            ContentKey      = sdata.ContentKey;
            ContentOffset   = sdata.ContentOffset;
            ContentLength   = sdata.ContentLength;
            StreamKey       = sdata.StreamKey;
            StreamOffset    = sdata.StreamOffset;
            StreamLength    = sdata.StreamLength;
            Compression     = sdata.Compression;
            // Protection method 0 means none and gives null; any other method is paired with the
            // segment's ContentKey.
            Protection      = (sdata.Protection == 0
                                ? null
                                : new ProtectionParameters()
                                {
                                    Method = sdata.Protection,
                                    ContentKey = sdata.ContentKey,
                                });
        }
        /// <summary>
        /// Keeps everything from rseg, sharing its Protection object, and swaps in the given stream
        /// key and offset; StreamLength is carried over unchanged.
        /// </summary>
        public RepositorySegment(RepositorySegment rseg, byte[] streamkey, long streamoffset)
        {
            Format          = rseg.Format;
            Repository      = rseg.Repository;
            ContentKey      = rseg.ContentKey;
            ContentOffset   = rseg.ContentOffset;
            ContentLength   = rseg.ContentLength;
            StreamKey       = streamkey;
            StreamOffset    = streamoffset;
            StreamLength    = rseg.StreamLength;
            Compression     = rseg.Compression;
            Protection      = rseg.Protection;
        }

        public override string ToString() => GetType().Name + "(" + StreamKey?.To20String() + ")";

        //==========
        // Properties

        public override CompressionMethod           Compression     { get; }
        public override byte[]                      ContentKey      { get; }
        public override long                        ContentOffset   { get; }
        public override long                        ContentLength   { get; }
        public override SegmentFormat               Format          { get; }
        public override ProtectionParameters        Protection      { get; }
        public          IRepositoryLocator          Repository      { get; }
        public override long                        StreamLength    { get; }
        public override long                        StreamOffset    { get; }

    }
}
