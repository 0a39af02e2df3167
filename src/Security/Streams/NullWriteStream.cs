/*
 * Accepts writes and discards the data, tracking only position and length, for example to measure
 * output size. Writing 10 bytes and then 5 more from position 0 gives Position 15 and Length 15.
 */
using System;
using System.IO;

namespace Security.Streams
{
	public class NullWriteStream : Stream
	{
		public override void Close()
		{
		}

		public override void Flush()
		{
		}

		/// <summary>
		/// Ignores its arguments and returns the current position.
		/// </summary>
		public override long Seek(long offset, SeekOrigin origin)
		{
			return _position;
		}

		public override void SetLength(long value)
		{
			_length = value;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// Length grows only when a write ends past it; writing after moving Position back
			// leaves Length as it was.
			if (_position + count > _length)
				_length = _position + count;
			_position += count;
		}

		public override int Read(byte[] buffer, int offset, int length) { throw new NotSupportedException(); }

		public override bool CanRead { get { return false; } }

		public override bool CanSeek { get { return true; } }

		public override bool CanWrite { get { return true; } }

		private long _length = 0;

		public override long Length { get { return _length; } }

		private long _position = 0;

		public override long Position
		{
			get
			{
				return _position;
			}
			set
			{
				_position = value;
			}
		}
	}
}
