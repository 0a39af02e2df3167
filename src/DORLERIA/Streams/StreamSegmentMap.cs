using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Segmentation;

namespace DORLERIA.Streams
{
    /// <summary>
    /// Places segments at ranges of a stream. A write covers whatever earlier writes it overlaps,
    /// which are cut back to the parts still visible; a read returns one instruction per visible
    /// piece, in stream order, with an instruction without content for each gap. Offsets of the
    /// instructions are stream offsets; the content offset is the position within the segment.
    /// </summary>
    public class StreamSegmentMap : ISegmentMap<StreamSegment>
    {
        private class Entry
        {
            public long Offset;
            public long Length;
            public long BaseOffset;
            public StreamSegment Segment;
            public long Limit => Offset + Length;
        }

        private readonly List<Entry> _entries;   // ordered by offset, no overlaps
        private bool _frozen;

        public StreamSegmentMap()
        {
            _entries = new List<Entry>();
        }

        /// <summary>
        /// Takes the range [offset, offset + length) of the other map as a map of its own that
        /// starts at zero.
        /// </summary>
        public StreamSegmentMap(StreamSegmentMap map, long offset, long length) : this()
        {
            foreach (var ri in map.Read(offset, length))
            {
                if (ri.Content != null)
                {
                    Write(ri.FileOffset - offset, ri.Length, ri.ContentOffset, ri.Content);
                }
            }
            Limit = length;
        }

        /// <summary>
        /// The end of the mapped stream: the end of the furthest write, or what Truncate set.
        /// </summary>
        public long Limit { get; private set; }

        public int SegmentCount
        {
            get { lock (_entries) { return _entries.Count; } }
        }

        public IEnumerable<StreamSegment> Segments
        {
            get { lock (_entries) { return _entries.Select(e => e.Segment).ToList(); } }
        }

        private void CheckWritable()
        {
            if (_frozen)
            {
                throw new InvalidOperationException("E4262-40: segment map is frozen.");
            }
        }

        /// <summary>
        /// Places length bytes of the segment, from its position baseoffset on, at the stream
        /// offset.
        /// </summary>
        public void Write(long offset, long length, long baseoffset, StreamSegment segment)
        {
            lock (_entries)
            {
                CheckWritable();
                if (length <= 0)
                {
                    return;
                }
                Cut(offset, offset + length);
                Insert(new Entry { Offset = offset, Length = length, BaseOffset = baseoffset, Segment = segment });
                Limit = Math.Max(Limit, offset + length);
            }
        }

        /// <summary>
        /// The form of ISegmentMap: co is the position within the content. Later writes always
        /// cover earlier ones here, so ts is not needed.
        /// </summary>
        public void Write(long offset, long length, long ts, StreamSegment content, long co)
        {
            Write(offset, length, co, content);
        }

        public IEnumerable<ReadInstruction<StreamSegment>> Read(long offset, long length)
        {
            var result = new List<ReadInstruction<StreamSegment>>();
            long position = offset;
            long end = offset + length;
            lock (_entries)
            {
                foreach (var e in _entries)
                {
                    if (e.Limit <= position)
                    {
                        continue;
                    }
                    if (end <= e.Offset)
                    {
                        break;
                    }
                    if (position < e.Offset)
                    {
                        result.Add(new ReadInstruction<StreamSegment>(position, e.Offset - position, null, 0));
                        position = e.Offset;
                    }
                    long stop = Math.Min(end, e.Limit);
                    result.Add(new ReadInstruction<StreamSegment>(position, stop - position, e.Segment, e.BaseOffset + (position - e.Offset)));
                    position = stop;
                }
            }
            if (position < end)
            {
                result.Add(new ReadInstruction<StreamSegment>(position, end - position, null, 0));
            }
            return result;
        }

        /// <summary>
        /// Makes this map hold what the other map holds.
        /// </summary>
        public void Copy(StreamSegmentMap map)
        {
            List<Entry> entries;
            long limit;
            lock (map._entries)
            {
                entries = map._entries.Select(e => new Entry { Offset = e.Offset, Length = e.Length, BaseOffset = e.BaseOffset, Segment = e.Segment }).ToList();
                limit = map.Limit;
            }
            lock (_entries)
            {
                CheckWritable();
                _entries.Clear();
                _entries.AddRange(entries);
                Limit = limit;
            }
        }

        /// <summary>
        /// Keeps the range [offset, offset + length) and sets the limit to its end; a limit beyond
        /// the last write leaves a gap that reads as zeros.
        /// </summary>
        public void Truncate(long offset, long length)
        {
            lock (_entries)
            {
                CheckWritable();
                Cut(long.MinValue, offset);
                Cut(offset + length, long.MaxValue);
                Limit = offset + length;
            }
        }

        /// <summary>
        /// Any later change throws.
        /// </summary>
        public void Freeze()
        {
            _frozen = true;
        }

        public string ToDebugString()
        {
            var sb = new StringBuilder();
            lock (_entries)
            {
                sb.Append(GetType().Name).Append("(").Append(_entries.Count).Append(" segments, limit ").Append(Limit.ToString("X6")).Append(")");
                foreach (var e in _entries)
                {
                    sb.AppendLine();
                    sb.Append("  ").Append(e.Offset.ToString("X6")).Append("..").Append(e.Limit.ToString("X6"))
                        .Append(" +").Append(e.BaseOffset.ToString("X6")).Append(" ").Append(e.Segment?.ToString());
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Removes [start, stop) from the entries, keeping the parts of each entry outside it.
        /// </summary>
        private void Cut(long start, long stop)
        {
            for (int i = _entries.Count - 1; 0 <= i; i--)
            {
                var e = _entries[i];
                if (e.Limit <= start || stop <= e.Offset)
                {
                    continue;
                }
                _entries.RemoveAt(i);
                if (stop < e.Limit)
                {
                    _entries.Insert(i, new Entry { Offset = stop, Length = e.Limit - stop, BaseOffset = e.BaseOffset + (stop - e.Offset), Segment = e.Segment });
                }
                if (e.Offset < start)
                {
                    _entries.Insert(i, new Entry { Offset = e.Offset, Length = start - e.Offset, BaseOffset = e.BaseOffset, Segment = e.Segment });
                }
            }
        }

        private void Insert(Entry entry)
        {
            int i = _entries.FindIndex(e => entry.Offset < e.Offset);
            _entries.Insert(i < 0 ? _entries.Count : i, entry);
        }
    }
}
