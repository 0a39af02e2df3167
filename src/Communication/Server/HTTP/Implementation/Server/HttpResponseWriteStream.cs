/*
 * Adapts a response to the Stream API, so code that writes to a Stream can produce response
 * content. Only Write does work: it hands each call's buffer, offset and count on to the
 * response's WriteContent. Reading, seeking, Length and Position throw NotSupportedException.
 */
using System;
using System.IO;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Implementation.Response;

namespace Communication.Server.HTTP.Implementation.Server
{
    /// <summary>
    /// Write-only stream into a response; each write returns once the response has taken the
    /// bytes, and throws what the response reported.
    /// </summary>
    internal class HttpResponseWriteStream : Stream
    {
        private readonly IHttpResponseToWriteStream _response;

        public HttpResponseWriteStream(HttpResponse05Output response)
        {
            // A null response is refused here, so it fails at construction rather than at the
            // first write.
            _response = response ?? throw new ArgumentNullException();
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count) => _response.WriteContent(buffer, offset, count);

        /// <summary>
        /// Empty because this stream holds no bytes of its own; each Write has already been handed
        /// on.
        /// </summary>
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
