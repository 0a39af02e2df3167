/*
 * Base for forward-only stream wrappers over another stream: it reports itself readable and
 * writable but not seekable, throws NotSupportedException from Length, Position, Seek and
 * SetLength, and makes Flush do nothing. The wrapped stream is kept in BaseStream for derived
 * classes, which supply the actual reading and writing.
 */
#pragma warning disable 1591  // CS1591 not require XML doc comments.

using System;
using System.IO;
using Common;

namespace DORLERIA.Streams.Abstract
{
	internal abstract class ProtectStream : Stream
	{
		protected Stream BaseStream { get; }

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override long Length => throw new NotSupportedException();
		public override long Position {
			get {
				throw new NotSupportedException();
			}
			set {
				throw new NotSupportedException();
			}
		}

		#region -- Diagnostic Trace --

		protected virtual bool Verbose => false;

		public override string ToString()
		{
			return this.GetType().Name;
		}

		/// <summary>
		/// Calls to this method, including the evaluation of their arguments, are removed unless
		/// the VERBOSE symbol is defined when the calling code is compiled.
		/// </summary>
		[System.Diagnostics.Conditional("VERBOSE")]
		protected void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
				Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}

		#endregion

		public override void Flush()
		{ }

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}


		public ProtectStream(Stream basestream)
		{
			BaseStream = basestream;
		}
	}
}
