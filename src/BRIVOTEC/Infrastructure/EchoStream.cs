using System;
using System.IO;

using Common;
using Common.Stateful;

namespace BRIVOTEC.Infrastructure {
	/// <summary>
	/// A transport-agnostic byte-oriented memory-buffered stream.
	/// </summary>
	public class EchoStream : StatefulStream {
		#region Instance data.
		/// <summary>
		/// Holds at most one pending read; a second concurrent read is rejected.
		/// </summary>
		StatefulStream.ReadEvent _readar;
		readonly MemoryStream _buffer;
		long _readposition;
		#endregion

		/// <summary>
		/// True if the object supports reading.
		/// </summary>
		public override bool CanRead { get { return true; } }

		/// <summary>
		/// True if this instance supports seeking.
		/// </summary>
		public override bool CanSeek { get { return false; } }

		/// <summary>
		/// True if this instance supports writing.
		/// </summary>
		public override bool CanWrite { get { return true; } }

		public override long Length { get { throw new NotSupportedException(); } }

		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }

		public override void SetLength(long value) { throw new NotSupportedException(); }

		/// <summary>
		/// Instantiates a new instance of the EchoStream class.
		/// </summary>
		public EchoStream() {
			_buffer = new MemoryStream();
			AddHandler<StatefulStream.ReadEvent>(ProcessRead);
			AddHandler<StatefulStream.WriteEvent>(ProcessWrite);
			AddHandler<StatefulStream.DisposeEvent>(ProcessDispose);
		}

		/// <summary>
		/// Suppresses tracing.
		/// </summary>
		protected override bool ShowEvents { get { return false; } }

		/// <summary>
		/// Produces a string  depecting the current object state.
		/// </summary>
		public override string ToString() {
			return GetType().Name +"(" + _readposition + ", " + _buffer.Length + ")";
		}

		/// <summary>
		/// Invoked in the context of shutting down this instance.
		/// </summary>
		protected override void OnEnterFinal() {
			base.OnEnterFinal();
			_buffer.Dispose();
		}

		#region Write
		/// <summary>
		/// Handles a Write event, which causes data to be written to the current memory buffer.
		/// </summary>
		/// <param name="e">The event data.</param>
		private void ProcessWrite(WriteEvent e) {
			bool delay = false;
			Exception stat = null;
			try {
				if (State is StatefulStream.Initial) {
					SetState(new StatefulStream.Writing());
				}
				if (State is StatefulStream.Writing) {
					// Writes always append at the end, whatever position the last read left
					// behind.
					_buffer.Position = _buffer.Length;
					_buffer.Write(e.Buffer, e.Offset, e.Count);
					// A write may immediately satisfy a read waiting for data.
					ReadFlush();
				} else {
					throw new InvalidOperationException("E4051-22: echo stream can not write in state [" + (State?.ToString() ?? null) + "].");
				}
			} catch (Exception x) {
				stat = x;
			}
			if (!delay) {
				CompleteWaitableEvent(e, stat);
			}
		}
		#endregion

		#region Read.
		/// <summary>
		/// Handles a Read event, which causes data to be read from the current memory buffer.
		/// </summary>
		/// <param name="e">The event data.</param>
		private void ProcessRead(ReadEvent e) {
			bool delay = false;
			Exception stat = null;
			try {
				// Read and write share a single Writing state, so either operation may open the
				// stream.
				if (State is StatefulStream.Initial) {
					SetState(new StatefulStream.Writing());
				}
				if (State is StatefulStream.Writing) {
					if (_readar != null) {
						throw new InvalidOperationException("E4051-21: another read operation is already in progress.");
					}
					_readar = e;
					// The read is completed by ReadFlush once data exists; otherwise it waits for
					// a later write.
					delay = true;
					ReadFlush();
				} else {
					throw new InvalidOperationException("E4051-20: echo stream can not read in state [" + (State?.ToString() ?? null) + "].");
				}
			} catch (Exception x) {
				stat = x;
			}
			if (!delay) {
				CompleteWaitableEvent(e, stat);
			}
		}
		#endregion // Read.

		/// <summary>
		/// Shuts down this instance.
		/// </summary>
		/// <param name="e">The event parameter.</param>
		private void ProcessDispose(DisposeEvent e) {
			if (!(State is StatefulStream.Final)) {
				var pending = _readar;
				_readar = null;
				SetState(new StatefulStream.Final());
				if (pending != null) {
					CompleteWaitableEvent(pending, new ObjectDisposedException(GetType().Name));
				}
			} else {
				ReportUnhandledEvent(e);
			}
		}

		/// <summary>
		/// Executes pending read operation, if possible.
		/// </summary>
		private void ReadFlush() {
			StatefulStream.ReadEvent complete = null;
			var r = _readar;
			if (r != null) {
				var available = _buffer.Length - _readposition;
				if (0 < available) {
					// A read returns up to Count bytes: with 10 buffered and Count 4, it returns 4
					// and leaves 6 for the next read.
					var read = Math.Min(r.Count, (int)available);
					_buffer.Position = _readposition;
					_buffer.Read(r.Buffer, r.Offset, read);
					_readposition = _buffer.Position;
					_readar = null;
					r.Result = read;
					complete = r;
				}
			}
			// Once every byte is consumed the buffer is emptied, so memory does not grow with
			// total throughput.
			if (_readposition == _buffer.Length) {
				_buffer.SetLength(0);
				_readposition = 0;
			}
			// Completion happens after the buffer bookkeeping, so a continuation that reads again
			// sees consistent positions.
			if (complete != null) {
				CompleteWaitableEvent(complete, null);
			}
		}

		/// <summary>
		/// Clears all buffers for this stream and causes any buffered data to be written to the underlying device.
		/// </summary>
		public override void Flush() {
			/*no-op*/
		}

		/// <summary>
		/// Reads a sequence of bytes from the current stream and advances the position
		/// within the stream by the number of bytes read.
		/// </summary>
		/// <param name="buffer">An array of bytes. When this method
		/// returns, the buffer contains the specified byte array with
		/// the values between offset and (offset + count - 1) replaced by
		/// the bytes read from the current source.</param>
		/// <param name="offset">The byte offset in buffer at which to begin
		/// storing the data read from the current stream.</param>
		/// <param name="count">The maximum number of bytes to be read from the current stream.</param>
		/// <returns>The total number of bytes read into the buffer. This can
		/// be less than the number of bytes requested if that many bytes
		/// are not currently available, or zero (0) if the end of the
		/// stream has been reached.</returns>
		public override int Read(byte[] buffer, int offset, int count) {
			// Blocks until data arrives; it never returns 0 for lack of data, because an empty
			// buffer keeps the read pending.
			return this.QueueEvent(new ReadEvent(buffer, offset, count, true)).WaitAndValidate().Result;
		}

		/// <summary>
		/// Begins an asynchronous read.
		/// </summary>
		/// <param name="buffer">
		/// A byte array. This method copies offset plus count bytes from the current buffer to array.
		/// </param>
		/// <param name="offset">
		/// The zero-based byte offset into array at which to begin reading from the current stream.
		/// </param>
		/// <param name="count">
		/// The maximum number of bytes to be read from the current stream.
		/// </param>
		/// <param name="callback">
		/// An optional AsyncCallback delegate that references the method to invoked when the operation is complete.
		/// </param>
		/// <param name="state">
		/// A user-provided object that distinguishes this particular read operation from other read operations.
		/// </param>
		/// <returns>Information about the asynchronous read operation.</returns>
		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
			var ev = new StatefulStream.ReadEvent(buffer, offset, count, true) {
				AsyncState = state,
				IsAsynchronous = true
			};
			ev.OnComplete += delegate {
				callback?.Invoke(ev);
			};
			QueueEvent(ev);
			return ev;
		}

		/// <summary>
		/// Ends a asynchronous read.
		/// </summary>
		/// <param name="argument">The IAsyncResult argument used to track the operation to be removed.</param>
		/// <returns>The number of bytes read.</returns>
		public override int EndRead(IAsyncResult argument) {
			var rs = argument as StatefulStream.ReadEvent;
			if (rs != null) {
				return rs.WaitAndValidate().Result;
			}
			// Only ReadEvent results from BeginRead are accepted.
			throw new ArgumentException();
		}

		/// <summary>
		/// Writes a sequence of bytes to the current stream and advances the current
		/// position within this stream by the number of bytes written.
		/// </summary>
		/// <param name="buffer">An array of bytes. This method copies count bytes from buffer to the current stream.</param>
		/// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the current stream.</param>
		/// <param name="count">The number of bytes to be written to the current stream.</param>
		public override void Write(byte[] buffer, int offset, int count) {
			this.QueueEvent(new StatefulStream.WriteEvent(buffer, offset, count, true)).WaitAndValidate();
		}

		/// <summary>
		/// Begins an asynchronous write of a sequence of bytes to the current stream.
		/// </summary>
		/// <param name="buffer">
		/// A byte array. This method copies count bytes from buffer to the current stream.
		/// </param>
		/// <param name="offset">
		/// The zero-based byte offset in buffer at which to begin copying bytes to the current stream.
		/// </param>
		/// <param name="count">
		/// The number of bytes to be written to the current stream.
		/// </param>
		/// <param name="callback">
		/// An optional AsyncCallback delegate that references the method to invoked when the operation is completed.
		/// </param>
		/// <param name="state">
		/// A user-provided object that distinguishes this particular asynchronous write request from other requests.
		/// </param>
		/// <returns>
		/// Information about the asynchronous write operation.
		/// </returns>
		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
			var ev = new StatefulStream.WriteEvent(buffer, offset, count, true) {
				AsyncState = state,
				IsAsynchronous = true
			};
			ev.OnComplete += delegate {
				callback?.Invoke(ev);
			};
			QueueEvent(ev);
			return ev;
		}

		/// <summary>
		/// Completes an asynchronous write.
		/// </summary>
		/// <param name="asyncResult">The IAsyncResult argument.</param>
		public override void EndWrite(IAsyncResult asyncResult) {
			var r = asyncResult as StatefulStream.WriteEvent;
			if (r != null) {
				r.WaitAndValidate();
			} else {
				throw new ArgumentException();
			}
		}
	}
}
