/*
 * Abstract read-only keystream. Subclasses produce one block at a time through CalculateBlock, and
 * Read hands those blocks out byte by byte, keeping the unread part of the current block for the
 * next call. Position counts the bytes handed out, and setting it drops any partial block.
 * Seeking, length and writing are unsupported.
 */
using Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Security.Protection
{
	internal abstract class KeyStream : Stream, Interfaces.Protection.IKeyStream
	{
		private long _position;
		private byte[] _buffer;
		private int _offset;

		public abstract int BlockSize { get; }
		protected abstract void CalculateBlock(byte[] buffer);

		public byte[] IV { get; protected set; }

		public KeyStream()
		{
			this._position = 0;
		}

		[Conditional("VERBOSE")]
		protected void Trace(string format, params object[] args)
		{
			Log.Debug("[" + ((uint)this.GetHashCode()).ToString("X8") + "] " + format, args);
		}

		public override bool CanRead => true;

		public override bool CanSeek => false;

		public override bool CanWrite => false;

		public override void Flush()
		{
		}

		public override long Length => throw new NotSupportedException();

		public override long Position {
			get {
				return _position;
			}

			set {
				if (_position != value) {

					// Only block boundaries are accepted, e.g. 32 with 16-byte blocks; the cached
					// block is cleared so the next read calculates a fresh one.
					if ( ( value % BlockSize ) != 0 ) {
						throw new ArgumentException("E3056-05: seed position must be multiple of block size.");
					}

					ClearBlock();
					_position = value;
				}
			}
		}

		/// <inheritdoc />
		public override int Read(byte[] buffer, int offset, int length)
		{
			var count = length;

			// Always fills the whole request and returns length. With 16-byte blocks, a 20-byte
			// read uses one whole block and 4 bytes of the next, leaving 12 cached for the next
			// call.
			while ( count > 0 ) {
				if ( _buffer != null ) {
					var byteReady = Math.Min(BlockSize - _offset, count);
					Array.Copy(_buffer, _offset, buffer, offset, byteReady);
					_offset += byteReady;
					count -= byteReady;
					offset += byteReady;
					_position += byteReady;
					if ( _offset == BlockSize ) {
						_buffer = null;
					}
				} else {
					CalculateNext();
				}
			}

			return length;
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

		private void ClearBlock()
		{
			_buffer = null;
			_offset = 0;
		}

		private void CalculateNext()
		{
			_buffer = new byte[BlockSize];
			_offset = 0;
			CalculateBlock(_buffer);
		}

	}
}
