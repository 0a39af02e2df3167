/*
 * Serves a repository's stored content as a read-only, seekable stream, or wraps an existing
 * stream the same way. The content is fetched by digest from the repository on first need, and the
 * result of ToSeekableStream is cached. The stream keeps its own position and applies it to the
 * underlying stream before every read.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Common;
using DORLERIA.Content;
using DORLERIA.Repositories;

namespace DORLERIA.Repositories
{
	public class ContentReadStream : Stream
	{
		/// <summary>
		/// Repository and Digest identify the content to fetch lazily; both stay null when the
		/// instance is built from an existing stream.
		/// </summary>
		public IStreamRepository Repository { get; }
		public byte[] Digest { get; }

		private bool _disposable = true;
		/// <summary>
		/// The position is kept here rather than on the underlying stream and is copied to it
		/// before each read.
		/// </summary>
		private long _position;
		private Stream _stream;

		public override bool CanRead => true;
		public override bool CanSeek => true;
		public override bool CanWrite => false;

		public override void Flush()
		{
		}

		public override long Length
		{
			get
			{
				// The stream is acquired on first use so the length is always known.
				return AcquireStream().Length;
			}
		}

		public override long Position
		{
			get
			{
				return _position;
			}
			set
			{
				AcquireStream();
				// The range includes Length itself, so the position may sit at the end, where
				// reads return 0; negative values or values past the end throw.
				if (0 <= value && value <= _stream.Length)
				{
					_position = value;
					return;
				}
				throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Nothing is fetched here; the first Length read, Position set, Read or end-relative Seek
		/// triggers the repository lookup.
		/// </summary>
		public ContentReadStream(IStreamRepository repository, byte[] digest)
		{
			Repository = repository ?? throw new ArgumentNullException("repository");
			Digest = digest ?? throw new ArgumentNullException("digest");
		}

		/// <summary>
		/// The given stream is used as is, without passing through ToSeekableStream, and it is
		/// disposed together with this one.
		/// </summary>
		public ContentReadStream(Stream stream)
		{
			_stream = stream;
		}

		protected override void Dispose(bool disposing)
		{
			// The reference is cleared whether or not the wrapped stream was disposed.
			if (_stream != null)
			{
				if (_disposable)
				{
					_stream.Dispose();
				}
				_stream = null;
			}
			base.Dispose(disposing);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			var x = AcquireStream();
			// The position is re-applied on every call, so anything else moving the underlying
			// stream does not affect what this stream reads next.
			x.Position = _position;
			var n = x.Read(buffer, offset, count);
			_position += n;
			return n;
		}

		/// <summary>
		/// Seeking moves the tracked position relative to the given origin, as Position does.
		/// </summary>
		public override long Seek(long offset, SeekOrigin origin)
		{
			switch (origin)
			{
				case SeekOrigin.Begin: Position = offset; break;
				case SeekOrigin.Current: Position = _position + offset; break;
				// Example: with content length 100, Seek(-10, SeekOrigin.End) sets the position to
				// 90 and returns 90; the Position setter rejects any result outside 0 to 100.
				case SeekOrigin.End: Position = AcquireStream().Length + offset; break;
				default: throw new ArgumentException("origin");
			}
			return _position;
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException("E3152-18: " + "[ContentReadStream]" + " is read-only.");
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException("E3152-18: " + "[ContentReadStream]" + " is read-only.");
		}

		/// <summary>
		/// Fetches the content once with Repository.Get(Digest, null), throws if nothing is found,
		/// and caches the seekable form for later calls.
		/// </summary>
		private Stream AcquireStream()
		{
			if (_stream == null)
			{
				Stream x = Repository.Get(Digest, null);
				if (x == null) throw new Exception("stream not found.");
				_stream = x.ToSeekableStream();
			}
			return _stream;
		}
	}
}
