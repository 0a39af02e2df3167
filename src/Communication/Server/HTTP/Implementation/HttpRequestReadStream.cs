/*
 * Lets code that expects a Stream read a request's body: each Read is passed straight to the
 * request's ReadContent, and Length comes from its ContentLength.
 */
using System;
using System.IO;

namespace Communication.Server.HTTP.Implementation
{
    /// <summary>
    /// Read-only stream over the content of a request; a read waits until content arrives and
    /// returns 0 once the whole content was read.
    /// </summary>
    internal class HttpRequestReadStream : Stream
    {
        private readonly HttpLocalRequest _request;

        public HttpRequestReadStream(HttpLocalRequest request)
        {
            // A null request fails here, at construction, rather than at the first read.
            _request = request ?? throw new ArgumentNullException();
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _request.ContentLength;
        /// <summary>
        /// Position throws both ways, so a caller that needs its read offset must count the bytes
        /// itself.
        /// </summary>
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => _request.ReadContent(buffer, offset, count);

        /// <summary>
        /// Nothing is ever written, so there is nothing to flush.
        /// </summary>
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
