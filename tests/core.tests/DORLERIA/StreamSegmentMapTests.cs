/*
 * Tests StreamSegmentMap, which records which segment supplies each byte range of a virtual file.
 * A later Write covers the earlier ones, Read yields (file offset, length, segment, offset in
 * segment) instructions with null for gaps, and Limit is the end of the furthest write. CreateMap
 * builds one layered layout that both tests read back.
 */
using System;
using System.Linq;
using DORLERIA.Streams;
using DORLERIA.Streams.Segments;
using Xunit;

namespace core.tests.DORLERIA;

public class StreamSegmentMapTests
{
    private static readonly BufferSegment A = new(new byte[100]), B = new(new byte[100]), C = new(new byte[100]);

    private static StreamSegmentMap CreateMap()
    {
        var map = new StreamSegmentMap();
        // Write takes (file offset, length, offset inside the segment, segment).
        map.Write(0, 50, 0, A);                                 // A[0..50)
        // B maps file 30..70 onto B offsets 10..50, so only A's first 30 bytes stay visible.
        map.Write(offset: 30, length: 40, baseoffset: 10, B);   // covers the tail of A
        map.Write(90, 10, 0, C);                                // leaves a gap at 70..90
        // C at 40..50 cuts B into 30..40 (B offset 10) and 50..70 (B offset 10 + 20 = 30).
        map.Write(40, 10, 0, C);                                // splits B in two
        return map;
    }

    private static (long, long, StreamSegment, long)[] Instructions(StreamSegmentMap map, long offset, long length)
        => map.Read(offset, length).Select(r => (r.FileOffset, r.Length, r.Content, r.ContentOffset)).ToArray();

    [Fact]
    public void OverlappingWritesReadBackAsTheVisiblePiecesAndGaps()
    {
        var map = CreateMap();

        Assert.Equal(new (long, long, StreamSegment, long)[]
        {
            (0, 30, A, 0), (30, 10, B, 10), (40, 10, C, 0), (50, 20, B, 30), (70, 20, null, 0), (90, 10, C, 0), (100, 10, null, 0),
        }, Instructions(map, 0, 110));
        Assert.Equal(100, map.Limit);
        // Five visible pieces: A, B, C, B and C; the gap is not counted.
        Assert.Equal(5, map.SegmentCount);
        // A read that starts inside a piece shifts its segment offset by the same amount: file
        // offset 35 is B offset 10 + 5 = 15.
        Assert.Equal(new (long, long, StreamSegment, long)[] { (35, 5, B, 15), (40, 10, C, 0), (50, 5, B, 30) }, Instructions(map, 35, 20));
    }

    [Fact]
    public void RangesTakenFromAMapStartAtZeroAndTruncationSetsTheLimit()
    {
        var map = CreateMap();

        // The section covers file bytes 35..75, renumbered from 0; the original 70..75 gap becomes
        // (35, 5, null).
        var section = new StreamSegmentMap(map, 35, 40);
        Assert.Equal(40, section.Limit);
        Assert.Equal(new (long, long, StreamSegment, long)[] { (0, 5, B, 15), (5, 10, C, 0), (15, 20, B, 30), (35, 5, null, 0) }, Instructions(section, 0, 40));

        // Truncating at 45 cuts C's piece at 40..50 down to 40..45, and sets Limit to 45.
        map.Truncate(0, 45);
        Assert.Equal(45, map.Limit);
        Assert.Equal(new (long, long, StreamSegment, long)[] { (0, 30, A, 0), (30, 10, B, 10), (40, 5, C, 0) }, Instructions(map, 0, 45));
        map.Truncate(0, 60);
        // Truncating to a larger size only extends the limit; 45..60 reads as a gap.
        Assert.Equal((45L, 15L, (StreamSegment)null, 0L), Instructions(map, 0, 60).Last());

        // After Freeze, any Write throws InvalidOperationException.
        map.Freeze();
        Assert.Throws<InvalidOperationException>(() => map.Write(0, 1, 0, A));
    }
}
