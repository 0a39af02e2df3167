/*
 * Wraps a base stream so that it encrypts on write and decrypts on read, using AES-CBC with PKCS7
 * padding. Both the key and the IV are derived from the content key by SHA-256. The first Write or
 * Read fixes the direction. Written bytes build up in a pooled memory buffer and are encrypted
 * into the base stream only on Dispose. The first Read decrypts the whole base stream, or just
 * Range, into the buffer, and reads are served from there.
 */
using System;
using System.Security.Cryptography;
using Common;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;

namespace DORLERIA.Streams.Protection
{
	internal class SP4253 : ProtectStream
	{
		protected ProtectionParameters Parameters { get; }
		protected StreamRange Range { get; }
		private readonly System.IO.MemoryStream _buffer;
		private enum StateCode { Initial, Reading, Writing, Flushing, }
		private StateCode _state;

		public SP4253(System.IO.Stream basestream,ProtectionParameters pp,StreamRange range) : base(basestream)
		{
			Parameters = pp;
			Range = range;
			Check(pp.ContentKey != null,"E4259-25: content-key required.");
			// Decrypting a range seeks the base stream, so a range needs a seekable base.
			Check(range == null || BaseStream.CanSeek,"E4929-02: seekable stream required.");
			_buffer = DORLERIA.Streams.Caching.CacheStreamManager.Instance.Allocate();
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// Buffered plaintext is encrypted only here; a stream that was only read, or never
			// written, writes nothing to the base stream.
			if(_state == StateCode.Writing)
			{
				SetState(StateCode.Flushing);
				Protect();
			}
			_buffer.Dispose();
		}

		private void Check(bool condition,string message)
		{
			if(!condition)
			{
				throw new ApplicationException(message);
			}
		}

		private Aes CreateAes()
		{
			Aes aes;

			aes = Aes.Create();
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.PKCS7;
			return aes;
		}

		private ICryptoTransform CreateEncryptTransform()
		{
			Aes aes;
			byte[] iv, km;
			int blocksize;

			if(Parameters.ContentKey == null)
			{
				_buffer.Position = 0;
				Parameters.ContentKey = _buffer.ToSHA256();
				_buffer.Position = 0;
			}
			aes = CreateAes();
			// BlockSize is given in bits, so AES's 128 becomes 16 bytes for the IV.
			blocksize = aes.BlockSize >> 3;
			iv = DeriveInitVector(Parameters.ContentKey,blocksize);
			km = DeriveKeyMaterial(Parameters.ContentKey);
			return aes.CreateEncryptor(km,iv);
		}

		private ICryptoTransform CreateDecryptTransform()
		{
			Aes aes;
			byte[] iv, km;
			int blocksize;
		
			Check(Parameters.ContentKey != null,"E4259-19: content-key required.");
			aes = CreateAes();
			blocksize = aes.BlockSize >> 3;
			iv = DeriveInitVector(Parameters.ContentKey,blocksize);
			km = DeriveKeyMaterial(Parameters.ContentKey);
			return aes.CreateDecryptor(km,iv);
		}

		private byte[] DeriveInitVector(byte[] contentKey,int blocksize)
		{
			string miv;

			miv = "--P4253-50--506B7A1D-9494-4E37-8F18-89D632D4C10D--" + contentKey.ToBase32();
			// The IV is the first block-size bytes of SHA-256 over a fixed prefix plus the Base32
			// key, so one content key always yields the same IV.
			return miv.ToSHA256().Extract(0,blocksize);
		}

		private static byte[] DeriveKeyMaterial(byte[] contentkey)
		{
			string mkm;

			mkm = "--P4253-50--70CD50A1-1A98-4295-8425-EF965A6477EA--" + contentkey.ToBase32();
			// The key is the full 32-byte SHA-256 digest, so AES runs with a 256-bit key.
			return mkm.ToSHA256();
		}

		private void SetState(StateCode snew)
		{
			if(_state != snew)
			{
				switch(snew)
				{
				case StateCode.Reading:
					// Reading and writing can each start only from Initial, so switching direction
					// throws.
					Check(_state == StateCode.Initial,"E4254-10: cannot starting reading in " + _state + ".");
					break;
				case StateCode.Writing:
					Check(_state == StateCode.Initial,"E4254-11: cannot starting writing in " + _state + ".");
					break;
				}
				_state = snew;
				// Decryption happens exactly once, on the transition into Reading.
				if(_state == StateCode.Reading)
					UnProtect();
			}
		}

		private void UnProtect()
		{
			using(var ct = CreateDecryptTransform())
			{
				using(var cs = new CryptoStream(_buffer,ct,CryptoStreamMode.Write,leaveOpen:true))
				{
					if(Range != null)
					{
						BaseStream.Position = Range.Offset;
						BaseStream.CopySection(cs,Range.Length);
					}
					else
					{
						BaseStream.CopyTo(cs);
					}
					// This writes the last block and strips the padding; a wrong key or truncated
					// ciphertext fails here.
					cs.FlushFinalBlock();
				}
			}
			// Rewinds the buffer so the first Read returns the first plaintext byte.
			_buffer.Position = 0;
		}

		private void Protect()
		{
			_buffer.Position = 0;
			using(var ct = CreateEncryptTransform())
			{
				using(var cs = new CryptoStream(BaseStream,ct,CryptoStreamMode.Write,leaveOpen:true))
				{
					// Disposing the CryptoStream writes the final padded block; leaveOpen keeps
					// the base stream open afterwards.
					_buffer.CopyTo(cs);
				}
			}
		}

		public override void Write(byte[] buffer,int offset,int count)
		{
			SetState(StateCode.Writing);
			_buffer.Write(buffer,offset,count);
		}

		public override int Read(byte[] buffer,int offset,int count)
		{
			SetState(StateCode.Reading);
			return _buffer.Read(buffer,offset,count);
		}
	}
}
