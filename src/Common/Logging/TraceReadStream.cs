/*
 * Read-only TraceStream: reads pass through and are captured, while writes throw.
 */
using System.IO;

namespace Common.Logging
{
    public class TraceReadStream : TraceStream
    {
        protected override bool IsWriting => false;

        public TraceReadStream(Stream s)
            : base(s)
        {
        }
    }
}
