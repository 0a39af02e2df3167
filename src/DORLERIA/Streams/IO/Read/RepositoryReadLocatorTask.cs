/*
 * Reads a range from a segment whose content is a serialized stream locator rather than the data
 * itself. OnStart obtains the locator on a background task: through the per-key locator cache when
 * the segment is a RepositorySegment, otherwise by deserializing it from the segment's content.
 * ReadLocatorCompleted then hands the locator's segment map to the parent reader with the combined
 * content offset. ReadDataCompleted takes the byte count from that nested read and completes. An
 * error at either stage completes the task with that exception.
 */
using System;
using System.Threading.Tasks;

using DORLERIA.Repositories;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.IO.Contexts;
using DORLERIA.Streams.Segments;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Abstract;

using Common;

namespace DORLERIA.Streams.IO.Read
{
    internal class RepositoryReadLocatorTask : RepositoryReadBufferBaseTask
    {
        protected StreamSegment Segment { get; private set; }
        protected RepositoryReader Parent { get; private set; }

        public RepositoryReadLocatorTask(
                RepositoryReader parent,
                StreamSegment segment,
                long contentoffset,
                byte[] buffer,
                long offset,
                long count)
            : base(contentoffset, buffer, offset, count)
        {
            Segment = segment;
            Parent = parent;
        }

        public override string ToDebugString(int depth = 0)
        {
            // Appends the segment, the buffer offset and the length in brackets to the base debug
            // text; a null Segment prints as empty.
            return base.ToDebugString(depth)
                + "[" + Segment?.ToString()
                + "," + BufferOffset.ToString()
                + "," + Length.ToString()
                + "]";
        }

        protected override void OnStart()
        {
            // ReadLocatorCompleted runs whether the lookup succeeded or faulted, and it inspects
            // task.Exception itself.
            Task.Factory.StartNew(ReadLocatorFromCache)
                .ContinueWith(ReadLocatorCompleted);
        }

        private void ReadLocatorCompleted(Task<IStreamLocator> task)
        {
            Exception error;
            IStreamLocator locator;
            IoContext context = null;
            bool continued = false;

            try
            {
                error = task.Exception;
                if (error == null)
                {
                    locator = task.Result;
                    // The segment's own content offset is added to this task's offset. For
                    // example, a segment at 4096 and a task offset of 10 read the locator's map
                    // from 4106.
                    long contentoffset = Segment.ContentOffset + ContentOffset;

                    /// Now, this could be the tricky part...
                    context = new RepositoryReadContext(
                        "ReadLocatorCompleted", CIO);

                    Parent.ReadAsync(
                            locator.Segments,
                            contentoffset,
                            Buffer,
                            BufferOffset,
                            Length)
                        .ContinueWith(ReadDataCompleted);

                    // The flag is set only after the nested read is scheduled, which leaves
                    // completion to ReadDataCompleted. On any earlier failure it stays false, and
                    // SetComplete runs below.
                    continued = true;
                }
            }
            catch (Exception error_)
            {
                error = error_;
            }
            finally
            {
                // The context is disposed as soon as the nested read has been scheduled, not when
                // that read finishes.
                context?.Dispose();
            }

            if (!continued)
            {
                SetComplete(error);
            }
        }

        private void ReadDataCompleted(Task<RepositoryReadResult> task)
        {
            // A faulted nested read leaves zero bytes in the result.
            Result.Bytes = (task.Exception == null) ?
                task.Result.Bytes : 0;
            SetComplete(task.Exception);
        }

        private IStreamLocator ReadLocatorFromCache()
        {
            // Repository segments carry a stream key, so their locator goes through a cache entry
            // attached per key and is read at the segment's content offset. The content-reading
            // lambda is handed to that entry's ReadLocator.
            if (Segment is RepositorySegment)
            {
                RepositorySegment subseg = Segment as RepositorySegment;

                return StreamKeyManager.Attach(subseg.StreamKey,
                        k => new LocatorCacheEntry(k), true)
                    .ReadLocator(subseg.ContentOffset, () => ReadLocatorFromContent(Segment));
            }

            return ReadLocatorFromContent(Segment);
        }

        // Reads locator from the content stream.
        private IStreamLocator ReadLocatorFromContent(StreamSegment segment)
        {
            // A one-entry map exposes the whole segment from offset zero, reformatted as plain
            // Content, so the serializer sees the locator bytes from their start.
            StreamSegmentMap map = new StreamSegmentMap();

            /// Copy content segments as is...
            map.Write(0, segment.ContentLength, 0,
                new ReformatSegment(segment, SegmentFormat.Content), 0);

            /// We are reading the locator from protected content
            /// so we do not wrap this in a protect stream.

            IStreamLocator result;

            RepositoryReadContext context = new RepositoryReadContext(
                    "LocatorFromContent", CIO);

            try
            {
                using (DORLERIAStream stream = new DORLERIAStream(
                    map, false, (IRepositoryBindingSource)null))
                {
                    LocatorSerializer ls = new LocatorSerializer();
                    // Deserialize reads from the reformatted segment, and the stream is disposed
                    // before the locator is returned.
                    result = ls.Deserialize(stream);
                }
            }
            finally
            {
                context?.Dispose();
            }

            return result;
        }
    }
}
