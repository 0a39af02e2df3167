/*
 * Drives a block-buffered symmetric transform plus a MAC over a stream as a state machine that the
 * caller steps through. Each cycle reads up to BufferSize bytes, then either transforms whole
 * blocks and MACs the output, or MACs the input before transforming it, and Write emits the
 * result. A short read leads to the final Transform, MAC and Write of the tail. Calls made out of
 * order throw InvalidOperationException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Common;
using Security.Exceptions;

namespace Security.Protection
{
	internal class ProtectionBuffer
	{
		private enum State
		{
			initial = 0,
			input = 1,
			encrypt = 2,
			mac = 3,
			output = 4,
			tail = 5,
			final = 6,
			last = 7,
			read = 8,
		}

		private readonly int _buffersize;
		private ProtectionBuffer.State _state;
		private Byte[] _buffer;
		private long _inputbytes;
		private long _outputbytes;

		private Byte[] Data { get { return _buffer; } }

		public int BufferSize { get { return _buffersize; } }
		public int BytesAvailable { get; private set; }
		public int BytesTransformed { get; private set; }
		public int BytesRemaining { get; private set; }
		public Byte[] Tail { get; private set; }

		public bool IsLastBlock {
			get { return BytesAvailable < BufferSize; }
		}

		public ProtectionBuffer(int buffersize)
		{
			_buffersize = buffersize;
		}

		[Conditional("VERBOSE")]
		private void Trace(string format, params object[] args)
		{
			Log.Debug("[" + GetType().Name + "] " + format, args);
		}

		[Conditional("VERBOSE")]
		private void TraceInput(string format, params object[] args)
		{
			Log.Debug("[" + GetType().Name + "] " + format, args);
		}

		[Conditional("VERBOSE")]
		private void TraceOutput(string format, params object[] args)
		{
			var msg = string.Format("{0:X8} output ", _outputbytes);
		}

		/// <summary>
		/// Allowed only from initial, which SetState enforces. A positive maxcount caps the read
		/// and must be met exactly: with BufferSize 4096 and maxcount 100, a stream that returns 60
		/// bytes throws.
		/// </summary>
		public ProtectionBuffer Read(Stream stream, long maxcount = 0)
		{
			SetState(State.read);
			var blockcount = BufferSize;
			var readcount = Math.Min( maxcount > 0 ? (int)maxcount : blockcount, blockcount);
			BytesAvailable = stream.Read(Data, 0, readcount);
			if (maxcount != 0 && readcount != BytesAvailable) {
				throw new Exception("unable to read the requested number of bytes from the stream.");
			}
			_inputbytes += BytesAvailable;
			SetState(State.input);
			return this;
		}

		public ProtectionBuffer Transform(ICryptoTransform transform)
		{
			if (_state == State.input) {
				SetState(State.encrypt);
				// Only whole cipher blocks are transformed in place, and the rest waits for the
				// final block: 1000 bytes with 16-byte blocks gives 992 transformed and 8
				// remaining.
				BytesRemaining = BytesAvailable % transform.InputBlockSize;
				BytesTransformed = BytesAvailable - BytesRemaining;
				if (BytesTransformed > 0 && transform.TransformBlock(_buffer, 0, BytesTransformed, _buffer, 0) != BytesTransformed) {
					throw new NotSupportedException("unexpected transform [" + transform + "] did not encrypt all bytes.");
				}
			} else if (_state == State.mac) {
				SetState(State.encrypt);
				BytesRemaining = BytesAvailable % transform.InputBlockSize;
				BytesTransformed = BytesAvailable - BytesRemaining;
				// The MAC has already consumed the input here, so the output goes to a fresh array
				// that then replaces the buffer; input that is not a whole number of blocks throws
				// after the transform.
				var buffer = new Byte[BufferSize];

				BytesTransformed = transform.TransformBlock(_buffer, 0, BytesTransformed, buffer, 0);
				_buffer = buffer;

				if (BytesRemaining > 0) {
					throw new SecurityFormatException("unexpected exceess data.");
				}

			} else if (_state == State.last) {
				// Finishes the transform on the leftover bytes, which start right after the
				// transformed ones.
				Tail = transform.TransformFinalBlock(_buffer, BytesTransformed, BytesRemaining);
				SetState(State.tail);
			} else if (_state == State.initial) {
				SetState(State.tail);
				Tail = transform.TransformFinalBlock(new Byte[] { }, 0, 0);
			} else {
				throw new InvalidOperationException();
			}

			return this;
		}

		/// <summary>
		/// What gets MACed depends on state: after encrypt it covers the transformed bytes, after
		/// input the raw bytes before Transform runs, and in tail the MAC is finalized over the
		/// tail.
		/// </summary>
		public ProtectionBuffer MAC(ICryptoTransform mac)
		{
			if (_state == State.tail) {
				mac.TransformFinalBlock(Tail, 0, Tail.Length);
			} else if ( _state == State.encrypt ) {
				SetState(State.mac);
				mac.TransformBlock(Data, 0, BytesTransformed, null /*don't need output*/, 0);
				SetState(State.output);
			} else if ( _state == State.input ) {
				SetState(State.mac);
				mac.TransformBlock(Data, 0, BytesAvailable, null /*don't need output*/, 0);
			} else if (_state == State.initial ) {
				mac.TransformFinalBlock(Data, BytesTransformed, BytesRemaining);
			} else {
				throw new InvalidOperationException();
			}
			return this;
		}

		public void Write(Stream stream)
		{
			if (_state == State.output) {
				stream.Write(Data, 0, BytesTransformed);
				_outputbytes += BytesTransformed;
				// A short read means the input is exhausted, so the next step is the final
				// Transform rather than another Read.
				if (IsLastBlock) {
					SetState(State.last);
				} else {
					SetState(State.initial);
				}
			} else if ( _state == State.tail ) {
				stream.Write(Tail);
				_outputbytes += Tail.Length;
				SetState(State.final);
			} else if ( _state == State.encrypt ) {
				stream.Write(Data, 0, BytesTransformed);
				_outputbytes += BytesTransformed;
				SetState(State.initial);
			} else {
				throw new InvalidOperationException();
			}
		}

		private void SetState(State snew)
		{
			// Entering read guards the whole cycle: a Read issued before the previous block was
			// written out throws.
			if (snew == State.read) {
				if (_state != State.initial) {
					throw new InvalidOperationException();
				}
				if (_buffer == null) {
					_buffer = new byte[_buffersize];
				}
			}

			_state = snew;
		}
	}
}
