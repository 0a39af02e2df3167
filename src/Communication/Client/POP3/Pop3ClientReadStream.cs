/*
 * Exposes message content as a forward-only, read-only Stream. Each Read is forwarded to the
 * parent's ReadContent along with this stream, and the parent's returned count is passed back
 * unchanged. Seeking, length, position and writing all throw NotSupportedException.
 */
using System;
using System.IO;
using Communication.Client.POP3.Abstract;

namespace Communication.Client.POP3
{
    public class Pop3ClientReadStream : Stream
    {
        private readonly IPop3ClientToStream _parent;

        internal Pop3ClientReadStream(IPop3ClientToStream parent)
        {
            _parent = parent;
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position 
        { 
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Nothing is ever written through this stream, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _parent.ReadContent(this, buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
