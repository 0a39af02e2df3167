/*
 * Reads from a static segment's stream: on start it opens the stream, seeks to ContentOffset,
 * performs a single Read into the caller's buffer, and completes with the caught exception or with
 * null.
 */
using System;
using System.IO;
using DORLERIA.Streams.Segments;
using DORLERIA.Streams.Abstract;

namespace DORLERIA.Streams.IO.Read
{
    internal class RepositoryReadStaticTask : RepositoryReadBufferBaseTask
    {
        protected StaticSegment Segment { get; private set; }

        public RepositoryReadStaticTask(StaticSegment mssg,
            long contentoffset, byte[] buffer, long offset, long length)
            : base(contentoffset, buffer, offset, length)
        {
            Segment = mssg;
        }

        protected override void OnStart()
        {
            Exception error = null;
            Stream content;

            try
            {
                using (content = Segment.GetStream())
                {
                    content.Position = ContentOffset;
                    // A single Read may return fewer than Length bytes. Result.Bytes records the
                    // count actually read, and no further read is attempted.
                    Result.Bytes = content.Read(Buffer, BufferOffset, Length);
                }
            }
            catch (Exception exception)
            {
                error = exception;
            }
            SetComplete(error);
        }
    }
}
