/*
 * Reads two streams one after the other as one forward-only stream: each Read asks the first until
 * it reports its end, then the second, and counts the bytes returned as the position.
 */
using System;
using System.IO;

namespace Common
{
    /// <summary>
    /// Read-only stream that reads the first stream to its end, then the second. Disposing it
    /// leaves both open: they belong to the caller.
    /// </summary>
    public class ConcatenatedStream : Stream
    {
        private readonly Stream _first;
        private readonly Stream _second;
        private bool _firstdone;
        private long _position;

        public ConcatenatedStream(Stream first, Stream second)
        {
            _first = first;
            _second = second;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => _position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = 0;
            if (!_firstdone)
            {
                n = _first.Read(buffer, offset, count);
                // Zero bytes means the end only when bytes were asked for; a Read with count 0
                // returns 0 without the stream being at its end.
                _firstdone = n == 0 && count > 0;
            }
            // Checked again after the first read, so the call that finds the first stream's end
            // reads the second instead of returning 0, which callers take as the end of all.
            if (_firstdone)
                n = _second.Read(buffer, offset, count);
            _position += n;
            return n;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
