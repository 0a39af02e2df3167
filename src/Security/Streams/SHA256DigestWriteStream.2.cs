using System;
using System.IO;
using System.Security.Cryptography;

namespace Security.Streams
{
	/// <summary>
	/// Write-through stream that hashes every byte on its way to the base stream. Position counts
	/// the bytes written, not the base position.
	/// </summary>
	public class SHA256DigestWriteStream : Stream
	{
		public static readonly string Name;

		private readonly SHA256 _sha;
		private readonly Stream _base;
		private bool _canwrite = true;
		private long _writecount = 0;

		/// <summary>
		/// Valid only after Close has finalized the hash; before that, Hash throws.
		/// </summary>
		public byte[] DigestCopy
		{
			get
			{
				var d = new byte[_sha.Hash!.Length];
				Buffer.BlockCopy(_sha.Hash, 0, d, 0, d.Length);
				return d;
			}
		}

		public SHA256DigestWriteStream(Stream basestream)
		{
			_base = basestream;
			_sha = SHA256.Create();
		}

		/// <summary>
		/// Finalizes the digest only. The base stream is neither flushed nor closed, and a second
		/// Close would finalize again.
		/// </summary>
		public override void Close()
		{
			_sha.TransformFinalBlock(new byte[] { }, 0, 0);
		}

		public override void Flush()
		{
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			// Seeking moves the base stream but not the hash or the counter, so the digest still
			// covers every byte in the order written.
			return _base.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int length)
		{
			if (!_canwrite)
				throw new InvalidOperationException();
			_sha.TransformBlock(buffer, offset, length, null, 0);
			_base.Write(buffer, offset, length);
			_writecount += length;
		}

		public override int Read(byte[] buffer, int offset, int length) { throw new NotSupportedException(); }

		public override bool CanRead { get { return false; } }

		public override bool CanSeek { get { return _base.CanSeek; } }

		public override bool CanWrite { get { return true; } }

		public override long Length { get { return _base.Length; } }

		public override long Position
		{
			get
			{
				return _writecount;
			}
			set
			{
				throw new NotSupportedException();
			}
		}
	}
}
