using System;
using System.IO;
using System.Security.Cryptography;

namespace Security.Streams
{
	/// <summary>
	/// Write-through stream that hashes every byte on its way to the base stream (if any). Position
	/// and Length count the bytes written, not the base position.
	/// </summary>
	public abstract class DigestWriteStream : Stream
	{
		public static readonly string Name;

		private readonly HashAlgorithm _sha;
		private readonly Stream _base;
		private readonly Lazy<byte[]> _hash;
		private bool _canwrite = true;
		private long _writecount = 0;

		/// <summary>
		/// Finalizes the hash on first access, like GetDigest.
		/// </summary>
		public byte[] DigestCopy
		{
			get
			{
				var d = new byte[_hash.Value.Length];
				Buffer.BlockCopy(_hash.Value, 0, d, 0, d.Length);
				return d;
			}
		}

		/// <param name="basestream">receives the written bytes; null to only hash them.</param>
		protected DigestWriteStream(Stream basestream, HashAlgorithm algorithm)
		{
			_base = basestream;
			_sha = algorithm;
			_hash = new Lazy<byte[]>(() =>
			{
				// Lazy makes this finalization run only once, however often it is asked for.
				_sha.TransformFinalBlock([], 0, 0);
				return _sha.Hash;
			});
		}

		/// <summary>
		/// Finalizes the digest (once) and returns it; later writes do not change it.
		/// </summary>
		public byte[] GetDigest() => _hash.Value;

		/// <summary>
		/// Number of bytes written through this stream.
		/// </summary>
		public long GetComputedLength() => _writecount;

		/// <summary>
		/// Finalizes the digest only. The base stream is neither flushed nor closed.
		/// </summary>
		public override void Close()
		{
			_ = _hash.Value;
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
			_base?.Write(buffer, offset, length);
			_writecount += length;
		}

		public override int Read(byte[] buffer, int offset, int length) { throw new NotSupportedException(); }

		public override bool CanRead { get { return false; } }

		public override bool CanSeek { get { return _base?.CanSeek ?? false; } }

		public override bool CanWrite { get { return true; } }

		public override long Length { get { return _writecount; } }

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
