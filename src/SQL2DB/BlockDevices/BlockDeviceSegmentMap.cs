using Common.Segmentation;
using SQL2DB.BlockDevices.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SQL2DB.BlockDevices
{
    /// <summary>
    /// Which data block holds each byte range of a device file. Segments are kept in LBA order and
    /// do not overlap: where a block is inserted over others, the block with the higher time stamp
    /// keeps the range (on equal time stamps, the block inserted last). Reading a range yields one
    /// instruction per segment part, and one without content for each hole.
    /// </summary>
    public class BlockDeviceSegmentMap
    {
        /// <summary>
        /// [LBA, LBALimit) of a file served by Block.
        /// </summary>
        public class Segment
        {
            public long LBA { get; }
            public long LBALimit { get; }
            public DataBlock Block { get; }

            public Segment(long lba, long limit, DataBlock block)
            {
                LBA = lba;
                LBALimit = limit;
                Block = block;
            }
        }

        private List<Segment> _segments = new List<Segment>();

        public int SegmentCount => _segments.Count;

        /// <summary>
        /// A negative index counts from the end: -1 is the last segment.
        /// </summary>
        public Segment GetSegment(int index)
        {
            return _segments[index < 0 ? _segments.Count + index : index];
        }

        public void Insert(DataBlock block)
        {
            var result = new List<Segment>();
            // the parts of the new block that no newer segment covers
            var pieces = new List<(long LBA, long Limit)> { (block.LBA, block.LBALimit) };
            foreach (var segment in _segments)
            {
                if (segment.LBALimit <= block.LBA || block.LBALimit <= segment.LBA)
                {
                    result.Add(segment);
                }
                else if (block.TS < segment.Block.TS)
                {
                    result.Add(segment);
                    pieces = pieces.SelectMany(p => Subtract(p, segment.LBA, segment.LBALimit)).ToList();
                }
                else
                {
                    if (segment.LBA < block.LBA)
                        result.Add(new Segment(segment.LBA, block.LBA, segment.Block));
                    if (block.LBALimit < segment.LBALimit)
                        result.Add(new Segment(block.LBALimit, segment.LBALimit, segment.Block));
                }
            }
            result.AddRange(pieces.Where(p => p.LBA < p.Limit).Select(p => new Segment(p.LBA, p.Limit, block)));
            _segments = result.OrderBy(s => s.LBA).ToList();
        }

        private static IEnumerable<(long LBA, long Limit)> Subtract((long LBA, long Limit) piece, long lba, long limit)
        {
            if (piece.LBA < lba)
                yield return (piece.LBA, System.Math.Min(piece.Limit, lba));
            if (limit < piece.Limit)
                yield return (System.Math.Max(piece.LBA, limit), piece.Limit);
        }

        public IEnumerable<ReadInstruction<DataBlock>> Read(long offset, long length)
        {
            long position = offset, end = offset + length;
            foreach (var segment in _segments.Where(s => position < s.LBALimit && s.LBA < end))
            {
                if (position < segment.LBA)
                {
                    yield return new ReadInstruction<DataBlock>(position, segment.LBA - position, null, 0);
                    position = segment.LBA;
                }
                long stop = System.Math.Min(segment.LBALimit, end);
                yield return new ReadInstruction<DataBlock>(position, stop - position, segment.Block, position - segment.Block.LBA);
                position = stop;
            }
            if (position < end)
            {
                yield return new ReadInstruction<DataBlock>(position, end - position, null, 0);
            }
        }

        public void Clear()
        {
            _segments = new List<Segment>();
        }

        public string ToDebugString()
        {
            var sb = new StringBuilder();
            foreach (var s in _segments)
            {
                sb.AppendLine($"{s.LBA:X8}..{s.LBALimit:X8} {s.Block}");
            }
            return sb.ToString();
        }
    }
}
