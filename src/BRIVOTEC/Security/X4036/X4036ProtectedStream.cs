/*
 * Encrypts stream frames with AES-CBC under a session-derived key and uses per-frame IVs that
 * double as sequence checks. Each IV is the IV mask XORed with a frame counter, then encrypted
 * with a direction-specific AES-ECB key. The writer produces IVs in order, and the reader
 * recomputes the expected one and rejects any mismatch. All keys are derived lazily from the
 * authentication context, which must be authenticated before the first frame.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Common;
using BRIVOTEC.Security.Abstract;

namespace BRIVOTEC.Security.X4036
{
	class X4036ProtectedStream : ProtectedStream
	{
		long _readsequence;
		long _writesequence;
		
		readonly Lazy<SymmetricAlgorithm> _ivgwrite;
		readonly Lazy<SymmetricAlgorithm> _ivgread;
		readonly Lazy<byte[]> _ivmask;

		protected IAuthenticationContext AC { get; }
		protected ISecurityProvider Security { get; }

		byte[] IVMask => _ivmask.Value;
		SymmetricAlgorithm IvgWrite => _ivgwrite.Value;
		SymmetricAlgorithm IvgRead => _ivgread.Value;

		bool IsInbound { get; }

		public X4036ProtectedStream(ISecurityProvider sp, IAuthenticationContext ac, bool inbound)
		{
			AC = ac;
			Security = sp;

			IsInbound = inbound;
			
			// Slightly tricky: what we're doing here is for incoming (upstream?)
			// data (received) use IVGR for reading and IVGW for writing and for
			// outgoing (downstream?), IVGW for reading, and IVGR for writing
			// (reception is the only issue, the result should be identical to
			// transmission).
			_ivgwrite = new Lazy<SymmetricAlgorithm>(() => CreateIVGenerationAlgorithm(inbound));
			_ivgread  = new Lazy<SymmetricAlgorithm>(() => CreateIVGenerationAlgorithm(!inbound));
			_ivmask   = new Lazy<byte[]>(() => DeriveSessionKey("_ivmask"));
		}

		string GetTweakSuffix(bool inbound)
			=> inbound ? "_server" : "_client";
		
		protected override SymmetricAlgorithm CreateProtectionAlgorithm()
		{
			Aes aes = Aes.Create();

			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.PKCS7;
			// AES supports only a 128-bit block, so BlockByteSize must be 16; the key is a 32-byte
			// SHA-256 digest, which gives AES-256.
			aes.BlockSize = 8 * BlockByteSize;
			aes.Key = DeriveSessionKey("_data");

			return aes;
		}

		SymmetricAlgorithm CreateIVGenerationAlgorithm(bool inbound)
		{
			Aes aes = Aes.Create();

			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None   ;
			aes.BlockSize = 8 * BlockByteSize;
			aes.Key = DeriveSessionKey("_ivgen" + GetTweakSuffix(inbound));

			return aes;
		}

		byte[] DeriveSessionKey(string tweak)
		{
			// The tweak string is UTF-8 encoded and hashed before the context mixes it with the
			// session secret.
			return AC.DeriveSessionKey(tweak.ToUTF8().ToSHA256());
		}
		
		protected override byte[] CreateNextIV()
		{
			byte[] next2 = IVPrepare(_writesequence);
			next2        = IVEncrypt(next2, false);

			_writesequence++;
			return next2;
		}

		/// <summary>
		/// Frames must arrive in order: the read counter advances only on a match, so a dropped,
		/// repeated or reordered frame throws.
		/// </summary>
		protected override byte[] ValidateIV(byte[] argument)
		{			
			byte[] next2 = IVPrepare(_readsequence);
			next2        = IVEncrypt(next2, true	);

			if (ByteArrayComparer.CompareS(argument, next2) != 0)
				throw new ApplicationException("E4056-21: protected stream frame sequence error.");

			_readsequence++;
			return argument;
		}

		/// <summary>
		/// For counter 1 on a little-endian platform, only the lowest bit of the mask's first byte
		/// flips. BlockByteSize must lie between 8 and the 32-byte mask length.
		/// </summary>
		byte[] IVPrepare(long sequence)
		{
			byte[] next   = new byte[BlockByteSize];
			Array.Copy(IVMask, next, next.Length);

			byte[] bigend = BitConverter.GetBytes(sequence);
			for (int q1 = 0; q1 < 8; q1++) // NOTE: 64bit assumed.
				next[q1] = (byte)(next[q1] ^ bigend[q1]);

			return next;
		}

		byte[] IVEncrypt(byte[] argument, bool reading)
		{
			byte[] last;

			// ECB with no padding turns the single prepared block into one output block, so the IV
			// has BlockByteSize bytes.
			using (var enc = (reading ? IvgRead : IvgWrite).CreateEncryptor())
				last = enc.TransformFinalBlock(argument, 0, argument.Length);

			return last;
		}
	}
}
