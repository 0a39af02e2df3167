/*
 * Wraps a stream in one direction and keeps a copy of the bytes that pass through it. Bytes gather
 * in a buffer until Flush, Close or Dispose commits them as one array to Captures and raises
 * OnCaptureAdded, so each commit holds what passed since the previous one. Subclasses fix the
 * direction through IsWriting; the other direction, seeking, Length and Position all throw.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Common.Logging
{
    public abstract class TraceStream : Stream
    {
        private readonly Stream _inner;
        private List<Byte[]> _capturelist = new List<Byte[]>();
        /// <summary>
        /// Stays null until the first read or write after a commit, which stops commits with
        /// nothing captured from adding entries.
        /// </summary>
        private MemoryStream _capture = null;

        public event TraceStreamEventHandler OnCaptureAdded;

        public IEnumerable<Byte[]> Captures => this._capturelist;

        protected Stream InnerStream => this._inner;
        protected abstract bool IsWriting { get; }

        protected TraceStream(Stream s)
        {
            this._inner = s;
        }

        public override bool CanRead => !this.IsWriting;
        public override bool CanWrite => this.IsWriting;
        public override bool CanSeek => false;

        public override void Flush()
        {
            this.Commit();
            // Flush commits first and then passes through to the inner stream.
            this.InnerStream.Flush();
        }

        public override long Length => throw new InvalidOperationException();

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!this.IsWriting)
            {
                var c = this.InnerStream.Read(buffer, offset, count);
                // Captures only the bytes actually read; a read that returns 0 still starts a
                // buffer, so the next commit adds an empty array.
                this.Capture(buffer, offset, c);
                return c;
            }

            throw new InvalidOperationException();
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
            if (this.IsWriting)
            {
                this.InnerStream.Write(buffer, offset, count);
                this.Capture(buffer, offset, count);
                return;
            }

            throw new InvalidOperationException();
        }

        public override void Close()
        {
            // Close also ends up in Dispose, but the first Commit empties the buffer, so the
            // capture is added only once; the inner stream is not closed here.
            this.Commit();
            base.Close();
        }

        protected override void Dispose(bool disposing)
        {
            this.Commit();
            base.Dispose(disposing);
        }

        private void Capture(byte[] buffer, int offset, int count)
        {
            if (this._capture is null)
                this._capture = new MemoryStream();

            this._capture.Write(buffer, offset, count);
        }

        private void Commit()
        {
            if (this._capture is object)
            {
                var args = new TraceStreamEventArgs(this._capture.ToArray());
                this._capture = null;

                // The list and the event share the same array.
                this._capturelist.Add(args.Capture);

                if (this.OnCaptureAdded is object)
                    this.OnCaptureAdded(this, args);
            }
        }
    }
}
