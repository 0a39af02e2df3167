/*
 * Contract for body readers: ProcessData consumes from buffer and advances j until IsCompleted is
 * true.
 */
using Common;
using Communication.Server.HTTP.Implementation;
using System;

namespace Communication.Server.HTTP.Readers
{
    public abstract class HttpContentReader
    {
        public abstract Boolean IsCompleted { get; }

        public abstract void ProcessData(Byte[] buffer, ref Int32 j, Int32 bytes);
    }
}
