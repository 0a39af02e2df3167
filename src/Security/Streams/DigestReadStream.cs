/*
 * Wraps a readable stream and feeds every byte returned by Read into a hash algorithm, so the
 * digest covers exactly the bytes consumed. DigestCopy finalizes the hash through a Lazy, which
 * ensures the final block is processed once. Position counts the bytes read through this wrapper,
 * not the base stream's position. Close does nothing, so the base stream stays open.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;

using Common;

namespace Security.Streams
{
	public abstract class DigestReadStream : Stream
	{
		public static readonly String Name;

		private readonly Lazy<byte[]> _hash;
		private readonly HashAlgorithm _sha;
		private readonly Stream _base;
		private bool _canread = true;
		private long _readcount = 0;

		public byte[] DigestCopy => _hash.Value;

		protected DigestReadStream(Stream basestream, HashAlgorithm algorithm)
		{
			_base = basestream;
			_sha = algorithm;
			_hash = new Lazy<byte[]>(() =>
			{
				_sha.TransformFinalBlock([], 0, 0);
				return _sha.Hash;
			});
		}

		public override void Close()
		{
		}

		public override void Flush()
		{
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return _base.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override int Read(byte[] buffer, int offset, int length)
		{
			if (!_canread)
				throw new InvalidOperationException();
			var c = _base.Read(buffer, offset, length);
			// Only the c bytes actually read are hashed; at end of stream c is 0 and the hash is
			// unchanged.
			_sha.TransformBlock(buffer, offset, c, null, 0);
			_readcount += c;
			return c;
		}

		public override void Write(byte[] buffer, int offset, int length)
		{
			throw new NotSupportedException();
		}

		public override bool CanRead => true;
		public override bool CanSeek => _base.CanSeek;
		public override bool CanWrite => false;
		public override long Length => _base.Length;

		public override long Position
		{
			get => _readcount;
			set => throw new NotSupportedException();
		}
	}
}
