/*
 * Serves a read straight from an in-memory buffer segment: on start it copies Length bytes from
 * the segment's buffer at ContentOffset into the caller's buffer at BufferOffset, records that
 * count, and completes synchronously.
 */
using System;
using DORLERIA.Streams.Segments;
using DORLERIA.Streams.Abstract;

using ArgumentNullException = System.ArgumentNullException;

namespace DORLERIA.Streams.IO.Read
{
    internal class RepositoryReadBufferTask : RepositoryReadBufferBaseTask
    {
        protected BufferSegment Segment { get; private set; }

        public RepositoryReadBufferTask(
            BufferSegment bseg,
            long contentoffset,
            byte[] buffer,
            long bufferoffset,
            long count)
            : base(contentoffset, buffer, bufferoffset, count)
        {
            Segment = bseg;
        }

        protected override void OnStart()
        {
            Exception error = null;
            try
            {
                // Array.Copy throws if either range falls outside its array. That exception
                // becomes the task's error, and Result.Bytes is not assigned.
                Array.Copy(Segment.Buffer, ContentOffset, Buffer, BufferOffset, Length);
                Result.Bytes = Length;
            }
            catch (Exception exception)
            {
                error = exception;
            }
            SetComplete(error);
        }
    }
}
