/*
 * A read task that fills its buffer range with zeros instead of reading, and reports success or
 * the clearing error through SetComplete.
 */
using System;

using DORLERIA.Streams.Abstract;

namespace DORLERIA.Streams.IO.Read
{
    class RepositoryReadZeroTask : RepositoryReadBufferBaseTask
    {
        public RepositoryReadZeroTask(byte[] buffer, long bufferoffset, long count) : base(0L, buffer, bufferoffset, count)
        {
            return;
        }
        protected override void OnStart()
        {
            Exception error = null;
            try {
                // A range outside the buffer makes Array.Clear throw, and that exception goes to
                // SetComplete instead of the caller.
                Array.Clear(Buffer, BufferOffset, Length);
            } catch (Exception e) {
                error = e;
            }
            SetComplete(error);
            return;
        }
    }
}
