/*
 * Streams between a connection and the request and response content. ContentReadStream reads a
 * body of known length from the context's IO stream. ChunkedReadStream decodes a chunked body from
 * a stream. ChunkedWriteStream frames each write as one chunk on the response context's IO stream.
 * ContentWriteStream passes writes to another stream. CountingStream5262 wraps a stream and totals
 * the bytes read and written through it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Communication.Server.HTTP.X5262
{
    /// <summary>
    /// Base of the content streams: one direction only, no seeking.
    /// </summary>
    internal abstract class ContentStream5262 : Stream
    {
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        /// <summary>
        /// Each subclass overrides only the direction it supports; the other direction keeps
        /// throwing.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>
    /// Request content of a known length, read from the connection; 0 once it was read.
    /// </summary>
    internal class ContentReadStream : ContentStream5262
    {
        private readonly HttpContext5262 _context;
        /// <summary>
        /// Counts down from the declared length. Once it reaches 0, Read returns 0 without touching
        /// the connection. A length of 0 is therefore empty from the start.
        /// </summary>
        private int _remaining;

        public override bool CanRead => true;
        public override bool CanWrite => false;

        public ContentReadStream(HttpContext5262 context, int length)
        {
            _context = context;
            _remaining = length;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_remaining == 0)
            {
                return 0;
            }
            // The cap keeps reads within the content. For example, with 10 bytes left and a count
            // of 4096, at most 10 bytes are requested.
            int done = _context.IO.Read(buffer, offset, Math.Min(count, _remaining));
            // A 0 from the connection while bytes remain means the peer closed early. Returning 0
            // would look like a normal end, so it throws.
            if (done == 0)
            {
                throw new IOException("E5262-10: connection closed before the end of the content.");
            }
            _remaining -= done;
            return done;
        }
    }

    /// <summary>
    /// Request content in chunked transfer encoding, read from the connection; 0 after the last
    /// chunk and the trailer.
    /// </summary>
    internal class ChunkedReadStream : ContentStream5262
    {
        private readonly Stream _io;
        /// <summary>
        /// Bytes left in the current chunk. At 0, the next Read must first read a size line, unless
        /// the last chunk was already seen.
        /// </summary>
        private int _chunkremaining;
        private bool _finished;

        public override bool CanRead => true;
        public override bool CanWrite => false;

        public ChunkedReadStream(Stream io)
        {
            _io = io;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_chunkremaining == 0 && !_finished)
            {
                // The size line may carry extensions after ';'.
                var line = ReadLine().Split(';')[0].Trim();
                // The size is hexadecimal. For example, "1a;name=x" is cut to "1a", which gives
                // 26.
                _chunkremaining = Convert.ToInt32(line, 16);
                if (_chunkremaining == 0)
                {
                    // Trailer lines up to the empty line.
                    while (ReadLine().Length != 0) { }
                    _finished = true;
                }
            }
            // After the last chunk every Read returns 0. A count of 0 also returns 0, and a size
            // line already read then stays in _chunkremaining for the next call.
            if (_finished || count == 0)
            {
                return 0;
            }
            // The cap keeps the CRLF after the chunk data from being read as content.
            int done = _io.Read(buffer, offset, Math.Min(count, _chunkremaining));
            if (done == 0)
            {
                throw new IOException("E5262-11: connection closed within a chunk.");
            }
            _chunkremaining -= done;
            if (_chunkremaining == 0)
            {
                // Consumes the CRLF that ends the chunk data, so the next Read starts on a size
                // line.
                ReadLine();
            }
            return done;
        }

        private string ReadLine()
        {
            var line = new StringBuilder();
            int b;
            // Reads one byte at a time up to LF, so no byte past the line is taken from the
            // stream. Every CR in the line is dropped.
            while ((b = _io.ReadByte()) != '\n')
            {
                // ReadByte returns -1 at the end of the stream.
                if (b < 0)
                {
                    throw new IOException("E5262-12: connection closed within a chunk header.");
                }
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            return line.ToString();
        }
    }

    /// <summary>
    /// Response content in chunked transfer encoding, written to the connection one chunk per
    /// write; the empty chunk ends the content.
    /// </summary>
    internal class ChunkedWriteStream : ContentStream5262
    {
        private readonly HttpResponse5262 _response;

        public override bool CanRead => false;
        public override bool CanWrite => true;

        public ChunkedWriteStream(HttpResponse5262 response)
        {
            _response = response;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // A 0-size chunk would end the content, so empty writes send nothing.
            if (count > 0)
            {
                // The synchronous Write blocks until all three parts of the chunk are written.
                EmitChunk(buffer, offset, count).GetAwaiter().GetResult();
            }
        }

        public async Task EmitChunk(byte[] buffer, int offset, int count)
        {
            var io = _response.C.IO;
            // Each chunk is a size line in uppercase hex, the data, and a CRLF. For example, 300
            // bytes start with "12C\r\n".
            await io.WriteAsync(Encoding.ASCII.GetBytes(count.ToString("X") + "\r\n"));
            await io.WriteAsync(buffer, offset, count);
            await io.WriteAsync(Encoding.ASCII.GetBytes("\r\n"));
        }
    }

    /// <summary>
    /// The stream a handler writes the response to: writes go on to the buffer or the chunked
    /// stream, and closing it leaves them open.
    /// </summary>
    internal class ContentWriteStream : ContentStream5262
    {
        private readonly Stream _target;

        public override bool CanRead => false;
        public override bool CanWrite => true;

        public ContentWriteStream(Stream target)
        {
            _target = target;
        }

        /// <summary>
        /// Dispose is not overridden, so _target is left open.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => _target.Write(buffer, offset, count);
    }

    /// <summary>
    /// The connection stream of a context, counting the bytes that pass it.
    /// </summary>
    internal class CountingStream5262 : ContentStream5262
    {
        private readonly Stream _io;

        /// <summary>
        /// Public fields, so that Count can pass them by ref to Interlocked.Add.
        /// </summary>
        public long BytesRead;
        public long BytesWritten;

        public override bool CanRead => true;
        public override bool CanWrite => true;

        public CountingStream5262(Stream io)
        {
            _io = io;
        }

        /// <summary>
        /// Count passes the read result through. A read that returns 0 adds nothing.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => Count(ref BytesRead, _io.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, System.Threading.CancellationToken cancel = default) => Count(ref BytesRead, await _io.ReadAsync(buffer, cancel));

        /// <summary>
        /// The array overload goes through the Memory overload, so each byte is counted once.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancel) => ReadAsync(buffer.AsMemory(offset, count), cancel).AsTask();

        public override void Write(byte[] buffer, int offset, int count)
        {
            _io.Write(buffer, offset, count);
            // Bytes are counted only after the inner write returns. A write that throws adds
            // nothing.
            Count(ref BytesWritten, count);
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, System.Threading.CancellationToken cancel = default)
        {
            await _io.WriteAsync(buffer, cancel);
            Count(ref BytesWritten, buffer.Length);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancel) => WriteAsync(buffer.AsMemory(offset, count), cancel).AsTask();

        public override void Flush() => _io.Flush();

        public override Task FlushAsync(System.Threading.CancellationToken cancel) => _io.FlushAsync(cancel);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unlike ContentWriteStream, disposing this stream disposes the stream it wraps.
                _io.Dispose();
            }
            base.Dispose(disposing);
        }

        private static int Count(ref long total, int bytes)
        {
            System.Threading.Interlocked.Add(ref total, bytes);
            return bytes;
        }
    }
}
