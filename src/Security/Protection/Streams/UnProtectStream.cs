/*
 * Read-only stream that reverses ProtectStream. It takes the IV from the input, or from P when
 * OmitIV is set, decrypts with the same counter-mode keystream, and checks the trailing tag.
 * Because the tag is the last block of input, each refill holds back its last BlockSize bytes;
 * only the block held when input ends is compared. GHASH runs over ciphertext before it is
 * decrypted.
 */
using Common;
using Security.Exceptions;
using Security.Interfaces.Protection;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Security.Protection.Streams
{
	public class UnProtectStream : ProtectionStreamBase
	{
		private readonly Stream _input;
		private readonly Buffer _buffer;
		private readonly Byte[] _authtag;

		private long _logicalposition;
		private class Validating : StateBase { }

		public UnProtectStream(Interfaces.Protection.IStreamProtectionSupport p, Stream input, Interfaces.StreamProtectOptions options = null) : base(p, options)
		{
			_logicalposition = 0;
			this._input = input;
			_buffer = new Buffer();
			_authtag = new Byte[this.BlockSize];
			AddHandler<ReadEvent>(this.ProcessRead);
		}

		private void ProcessRead(ReadEvent e)
		{
			try {
				while (this.SatisfyRead(this._buffer, e)) {
					if (this.State is Initial) {
						this.Initialize();
						this.SetState(new Reading());
						this.PopulateBuffer();
					} else if (this.State is Reading) {
						if (!this.Options.OmitTag) {
							// More input follows, so the held-back block was ciphertext rather
							// than the tag, and it goes back to the front of the buffer.
							Array.Copy(this._authtag, this._buffer.Data, this.BlockSize);
							this._buffer.W = this.BlockSize;
						}
						this.PopulateBuffer();
					} else if (this.State is EndOfFile) {
						ValidateAuthentication();
					} else if (this.State is Final) {
						break;
					} else {
						throw new InvalidOperationException();
					}
				}
				e.Complete(null);
			} catch(Exception ex) {
				e.Complete(ex);
			}
		}

		private void Initialize()
		{
			Byte[] iv;
			if (!this.Options.OmitIV) {
				iv = _input.ReadBuffer(this.BlockSize);
			} else {
				iv = P.GenerateIV();
			}
			this.Initialize(iv);
		}

		private void ValidateAuthentication()
		{
			if (!Options.OmitTag) {
				var verifyauthtag = GHASH.ComputeTag(KTag);
				if (!CryptographicOperations.FixedTimeEquals(verifyauthtag, _authtag)) {
					throw new SecurityAuthenticationException("E2027-05: authentication tag validation error.");
				}
			}
			SetState(new Final());
		}
		
		private void PopulateBuffer()
		{
			if (PopulateReadBuffer(_buffer, _input)) {
				SetState(new EndOfFile());
			}

			if (!Options.OmitTag) {

				// Input shorter than one block cannot contain the tag.
				if (_buffer.W < this.BlockSize)
					throw new Exception("E2290-10: protection [" + this + "] insufficient input, missing authentication tag.");

				// With 16-byte blocks and a full 1024-byte buffer, bytes 1008 to 1023 go to
				// _authtag, and 1008 bytes are hashed and decrypted at the current logical
				// position.
				Array.Copy(_buffer.Data, _buffer.W - this.BlockSize, _authtag, 0, this.BlockSize);

				_buffer.W -= this.BlockSize;

				this.GHASH.Write(this._buffer.Data, 0, _buffer.W);
			}

			var countermode = new CounterModeOperation(this.P, this.Y0);

			countermode.XorBuffer(_buffer.Data, 0, _buffer.W, _logicalposition);

			_logicalposition += _buffer.W;
		}

	}
}
