/*
 * Shared base for the protect and unprotect streams. Each Read, reset and close is queued as an
 * event to an event-driven state machine, and Read waits for its event to complete. Derived
 * classes register the ReadEvent handler and move the machine through Initial, Reading, EndOfFile
 * and Final. The base keeps the crypto state derived from an IV, and buffer helpers that refill
 * from input and copy out to the reader. The stream is read-only, has no length, and seeks only
 * back to zero when a subclass supports reset.
 */
using Common;
using Security.Interfaces;
using Security.Interfaces.Algorithms;
using Security.Interfaces.Protection;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Security.Protection.Streams
{
	public abstract class ProtectionStreamBase : Stream, IProtectionStreamOptions
	{
		#region state

		protected abstract class StateBase 
		{
			public override string ToString()
			{
				return this.GetType().Name;
			}
		}

		protected class Initial : StateBase {}
		protected class Reading : StateBase {}
		protected class EndOfFile : StateBase { }
		protected class Final : StateBase {}
		protected class Closed : StateBase {}

		#endregion

		#region events

		protected class ReadEvent : WaitableEvent
		{
			public readonly byte[] Buffer;
			public readonly int Offset;
			public readonly int Count;
			/// <summary>
			/// Counts bytes already delivered; it grows across handler passes so that one request
			/// can span several buffer refills.
			/// </summary>
			public int Result;
			public ReadEvent(byte[] buffer, int offset, int count) {
				this.Buffer = buffer;
				this.Offset = offset;
				this.Count = count;
			}
		}

		protected class ResetEvent
		{
		}

		protected class CloseEvent
		{
		}

		#endregion

		
		#region state machine

		protected class Machine : EventStateMachine<object, StateBase>
		{
			private readonly ProtectionStreamBase _parent;

			public Machine(ProtectionStreamBase parent) : base(new Initial()) {
				this._parent = parent;
			}

			/// <summary>
			/// After each transition, optionally logs it and then notifies the owning stream
			/// through OnStateChanged.
			/// </summary>
			protected override void OnAfterStateChange(StateBase sold, StateBase snew)
			{
				base.OnBeforeStateChange(sold, snew);
				if (_parent.ShowEvents) {
					Log.Pimp("[{0,-30}] state [{1,-30}] ====> [{2}]", _parent, sold, snew);
				}
				_parent.OnStateChanged(snew);
			}

			protected override void OnAfterEventProcess(object e)
			{
				base.OnAfterEventProcess(e);
				if (_parent.ShowEvents) {
					Log.Debug("[{0,-30}] event [{1,-30}] ----- [{2}]", _parent, this.State, e);
				}
			}

		}

		#endregion

		private readonly Machine _machine;
		protected const int BufferSize = 1024;
		protected bool ShowEvents;

		protected virtual void OnStateChanged(StateBase snew)
		{
		}

		protected StateBase State { get { return _machine.State; } }

		protected void SetState(StateBase snew)
		{
			_machine.SetState(snew);
		}

		protected E QueueEvent<E>(E e)
		{
			_machine.QueueEvent(e);
			return e;
		}

		protected void AddHandler<E>(Action<E> action)
		{
			_machine.AddHandler<E>(action);
		}

		protected IStreamProtectionSupport P { get; }

		protected Byte[] Y0 { get; private set; }
		protected IGHASH GHASH { get; private set; }
		protected Byte[] KTag { get; private set; }

		public int BlockSize { get { return P.BlockSize; } }
		public StreamProtectOptions Options { get; }

		protected ProtectionStreamBase(IStreamProtectionSupport p, StreamProtectOptions options)
		{
			this.P = p;
			this.Options = options ?? new StreamProtectOptions();
			_machine = new Machine(this);
			_machine.AddHandler<CloseEvent>(this.ProcessClose);
		}

		/// <inheritdoc/>
		public override string ToString()
		{
			return GetType().Name;
		}

		/// <summary>
		/// Y0 is the IV hashed by a child of a new GHASH, and KTag is Y0 encrypted as one block;
		/// KTag is set only when tags are in use.
		/// </summary>
		protected void Initialize(Byte[] iv)
		{
			GHASH = P.CreateGHASH();
			var ghc = GHASH.CreateChild();
			ghc.Write(iv);
			Y0 = ghc.Value;
			if (!this.Options.OmitTag) {
				KTag = P.EncryptBlock(Y0);
			}
		}

		/// <summary>
		/// Fills the buffer from W up to BufferSize, looping because Read may return fewer bytes.
		/// Returns true only when input returns zero: reads of 600 then 0 bytes leave W at 600 and
		/// report end of file, while 600 then 424 fill the buffer and report false.
		/// </summary>
		protected bool PopulateReadBuffer(Buffer buffer, Stream input) {
			bool endoffile = false;

			for (;;) {
				var remaining = BufferSize - buffer.W;
				if (0 >= remaining) {
					break;
				}
				var count = input.Read(buffer.Data, buffer.W, remaining);
				if ( 0 >= count ) {
					endoffile = true;
					break;
				}
				buffer.W += count;
			}

			return endoffile;
		}

		/// <summary>
		/// Copies from R into the request, resuming at e.Result. Returns true when the buffer runs
		/// dry while bytes are still wanted, after rewinding R and W to zero for a refill: a
		/// 100-byte request against 30 buffered bytes copies 30 and returns true.
		/// </summary>
		protected bool SatisfyRead(Buffer buffer, ReadEvent e) {
			var exhausted = false;
			var remaining = e.Count - e.Result;
			var offset = e.Offset + e.Result;

			for(;remaining > 0;) {
				var ready = buffer.W - buffer.R;

				if (0 >= ready) {
					buffer.R = buffer.W = 0;
					exhausted = true;
					break;
				}

				ready = Math.Min(ready, remaining);

				Array.Copy(buffer.Data, buffer.R, e.Buffer, offset, ready);
				remaining -= ready;
				buffer.R += ready;
				offset += ready;
			}

			e.Result = (offset - e.Offset);
			return exhausted;
		}

		protected virtual bool IsResetSupported()
		{
			return false;
		}

		/// <summary>
		/// R is the next byte to hand out and W marks the end of valid data, both within the
		/// 1024-byte Data.
		/// </summary>
		protected class Buffer
		{
			public Byte[] Data;
			public int R;
			public int W;

			public Buffer() {
				Data = new Byte[BufferSize];
				R = W = 0;
			}
			public void Clear() {
				R = W = 0;
			}
		}

		#region Stream

		/// <inheritdoc />
		public override bool CanRead {
			get { return true; }
		}

		/// <inheritdoc />
		public override bool CanSeek {
			get { return IsResetSupported(); }
		}

		/// <inheritdoc />
		public override bool CanWrite {
			get { return false; }
		}

		/// <inheritdoc />
		public override int Read(byte[] buffer, int offset, int count)
		{
			// The handler reports success or failure through Complete, and Result holds the number
			// of bytes delivered.
			var e = QueueEvent(new ReadEvent(buffer, offset, count));
			e.WaitAndValidate();
			return e.Result;
		}

		public override void Close()
		{
			QueueEvent(new CloseEvent());
		}

		/// <inheritdoc />
		public override long Length {
			get { throw new NotSupportedException("E2512-04: protected stream [" + this + "] does not support length."); }
		}

		/// <inheritdoc />
		public override long Position {
			get { throw new NotSupportedException("E2512-05: protected stream [" + this + "] does not support positioning."); }
			set { this.Seek(value, SeekOrigin.Begin); }
		}

		/// <inheritdoc />
		public override void Flush()
		{
		}

		/// <inheritdoc />
		public override long Seek(long offset, SeekOrigin origin)
		{
			// Only a seek to zero is honored, by queuing a reset without waiting for it; the
			// Position setter also comes through here.
			if (IsResetSupported()) {
				if (offset == 0) {
					QueueEvent(new ResetEvent());
					return 0;
				}
				throw new NotSupportedException("E2107-05: seeking is only supported to position zero.");
			}
			throw new NotSupportedException("E2107-04: unable to reset [" + this + "].");
		}

		/// <inheritdoc />
		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		/// <inheritdoc />
		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		protected override void Dispose(bool disposing)
		{
			// Close and Dispose both queue a CloseEvent, whose handler disposes the machine.
			QueueEvent(new CloseEvent());
			base.Dispose(disposing);
		}

		protected virtual void ProcessClose(CloseEvent e)
		{
			_machine.Dispose();
		}

		#endregion

	}
}
