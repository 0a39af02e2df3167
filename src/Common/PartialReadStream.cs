using System;
using System.IO;

namespace Common
{
    /// <summary>
    /// Read-only window of a given length over a base stream, from the base stream's position at
    /// construction. Reading stops at the end of the window; disposing leaves the base stream
    /// open.
    /// </summary>
    public class PartialReadStream : Stream
    {
        private readonly Stream _base;
        private readonly long _length;
        private long _position;

        /// <summary>
        /// The base stream's position at construction, where the window starts.
        /// </summary>
        public long BasePosition { get; }

        public PartialReadStream(Stream basestream, long length)
        {
            _base = basestream;
            _length = length;
            BasePosition = basestream.CanSeek ? basestream.Position : 0L;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _length;

        public override long Position
        {
            get => _position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            count = (int)Math.Min(count, _length - _position);
            if (count <= 0)
                return 0;
            count = _base.Read(buffer, offset, count);
            _position += count;
            return count;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
