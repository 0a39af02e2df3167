/*
 * Write-only TraceStream: writes pass through and are captured, while reads throw.
 */
using System.IO;

namespace Common.Logging
{
    public class TraceWriteStream : TraceStream
    {
        protected override bool IsWriting => true;

        public TraceWriteStream(Stream s) : base(s) { }
    }
}
