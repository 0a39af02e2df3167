/*
 * Read-only stream that encrypts its input as it is read and appends an authentication tag. The
 * first read generates an IV, sets up the counter and hash state, and emits the IV unless OmitIV
 * is set. Each refill XORs the new bytes with the counter-mode keystream and feeds the result to
 * GHASH. At end of input the tag is emitted.
 */
using Common;
using System;
using System.IO;

namespace Security.Protection.Streams
{
	public class ProtectStream : ProtectionStreamBase
	{
		private readonly Stream _input;

		private readonly Buffer _buffer;

		private long _logicalposition;

		public override long Position {
			get { return IsResetSupported()? _input.Position : base.Position; }
			set { base.Position = value; }
		}

		public ProtectStream(Interfaces.Protection.IStreamProtectionSupport p, Stream input, Interfaces.StreamProtectOptions options = null) : base(p, options)
		{
			this._input = input ?? throw new ArgumentNullException();
			_buffer = new Buffer();
			AddHandler<ReadEvent>(this.ProcessRead);
			AddHandler<ResetEvent>(this.ProcessReset);
		}

		private void ProcessRead(ReadEvent e)
		{
			try {
				while (SatisfyRead(_buffer, e)) {
					// Each branch refills the now empty buffer for its state, and the loop then
					// copies again; in Final with an empty buffer the request ends with whatever
					// was copied.
					if (State is Initial) {
						Initialize();
						SetState(new Reading());
					} else if (State is Reading) {
						PopulateBuffer();
					} else if (State is EndOfFile) {
						ComputeTag();
					} else if (State is Final) {
						break;
					} else {
						throw new InvalidOperationException();
					}
				}
				e.Complete(null);
			} catch (Exception ex) {
				e.Complete(ex);
			}
		}

		private void ProcessReset(ResetEvent e)
		{
			_input.Seek(0, SeekOrigin.Begin);
			_buffer.Clear();
			_logicalposition = 0;
			SetState(new Initial());
		}

		private void Initialize()
		{
			var iv = P.GenerateIV();
			Initialize(iv);
			if (!Options.OmitIV) {
				Array.Copy(iv, 0, _buffer.Data, 0, BlockSize);
				_buffer.W = BlockSize;
			}
		}


		private void PopulateBuffer()
		{
			var buffersize = _buffer.W;

			if (PopulateReadBuffer(_buffer, _input)) {
				SetState(new EndOfFile());
			}

			// Only bytes added by this refill are encrypted. The keystream offset _logicalposition
			// counts plaintext bytes only, so the emitted IV does not shift it.
			var xorsize = _buffer.W - buffersize;

			var countermode = new CounterModeOperation(P, Y0);
			countermode.XorBuffer(_buffer.Data, buffersize, xorsize, _logicalposition);

			if (!Options.OmitTag) {
				GHASH.Write(_buffer.Data, buffersize, xorsize);
			}

			_logicalposition += xorsize;
		}

		private void ComputeTag()
		{
			if (!Options.OmitTag) {
				var tag = GHASH.ComputeTag(KTag);
				Array.Copy(tag, _buffer.Data, BlockSize);
				_buffer.W = BlockSize;
			}
			SetState(new Final());
		}

	}
}
