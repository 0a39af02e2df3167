/*
 * Encrypts with AES-CBC/PKCS7 and authenticates with HMAC-SHA256 in encrypt-then-MAC order,
 * producing IV, then ciphertext, then a MAC over the ciphertext only. The same key bytes feed both
 * AES and the HMAC. SetKey must run first, because it creates the cipher and the HMAC whose sizes
 * give the 16-byte IV and 32-byte MAC lengths. IVs come from SetIV if set, kept for every call,
 * else from an ISymmetricKeyStaticIV key argument, else from a random generator. The stream
 * overloads push data through ProtectionBuffer and return an in-memory stream rewound to the
 * start.
 */
using System.Diagnostics;
using System.IO;

using Common;

using Security.Algorithms;
using Security.Exceptions;
using Security.Interfaces;

namespace Security.Protection
{
	/// <summary>
	/// Encrypts by AES in CBC+HMAC with IV header.
	/// </summary>
	public class AesCbcHmacSha256Encryption : ProtectionBase,
		IProtocolProtection,
		ISecurityStreamProtectionSetup
	{
		private System.Security.Cryptography.Aes           _aes;
		private byte[]                                     _key;
		/// <summary>
		/// This field is used only for its HashSize, which fixes MACLength at 32 bytes; each MAC
		/// computation gets its own instance from CreateMAC.
		/// </summary>
		private System.Security.Cryptography.HMAC          _ehmac;
		private ISymmetricKeyStaticIV                      _ivsource;
		private byte[]                                     _staticiv;
		private readonly
			System.Lazy<System.Security.Cryptography.Aes> _aesecb;

		#region Prima/Ultimo Block

		private int IVLength => _aes.BlockSize >> 3;

		private int MACLength => _ehmac.HashSize >> 3;

		#endregion

		#region ISecurityProtocolProtection

		/// <inheritdoc/>
		public override int BlockSize => _aes.BlockSize >> 3;

		/// <inheritdoc/>
		public override int KeyLength => 32;

		#endregion

		#region Stream
		/// <inheritdoc/>
		public bool IsRandomAccessSupported => false;

		private const int BufferSize = 8192;

		#endregion

		public AesCbcHmacSha256Encryption()
			{
				// support interface IKeyedCipher

				_aesecb = new System.Lazy<System.Security.Cryptography.Aes>(ValidateAesEcb, System.Threading.LazyThreadSafetyMode.PublicationOnly);
			}

		[Conditional("VERBOSE")]
		private void Trace(string format, params object[] args)
			{
				Log.Debug("[" + this.GetType().Name + "] " + format, args);
			}

		private System.Security.Cryptography.Aes ValidateAesEcb()
			{
				var aes = System.Security.Cryptography.Aes.Create();

				aes.Mode    = System.Security.Cryptography.CipherMode.ECB;
				aes.Padding = System.Security.Cryptography.PaddingMode.None;
				aes.Key     = _key;
				
				return aes;
			}

		/// <inheritdoc/>
		public virtual void SetKey(object argument)
			{
				_key = GetKeyFromArgument(argument);

				_aes = System.Security.Cryptography.Aes.Create();

				_aes.Mode    = System.Security.Cryptography.CipherMode.CBC;
				_aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

				// This is null when the key argument does not implement ISymmetricKeyStaticIV. In
				// that case GetIV falls back to random IVs unless SetIV was used.
				_ivsource = argument as ISymmetricKeyStaticIV; // defined key is delimiter of mode.

				_ehmac =  new System.Security.Cryptography.HMACSHA256();
			}

		/// <inheritdoc/>
		public byte[] Protect(byte[] plain)
			{
				// IV + enciphered + HMAC(enciphered)

				var IV = GetIV();

				byte[] enciphered;

				using(var t = _aes.CreateEncryptor(_key, IV))
					{
						enciphered = t.TransformFinalBlock(plain, 0, plain.Length);

						byte[] hmac;
						using(var h = CreateMAC())
							{
								h.TransformFinalBlock(enciphered, 0, enciphered.Length);

								hmac = h.Hash;
							}

						var to = new MemoryStream();

						to.Write(IV);
						to.Write(enciphered);
						to.Write(hmac);

						return to.ToArray();
					}
			}

		/// <inheritdoc/>
		public byte[] UnProtect(byte[] enciphered)
			{
				if(enciphered == null) throw new System.ArgumentNullException();

				// The minimum input is 16 + 32 = 48 bytes, which holds an empty ciphertext; an
				// 80-byte input leaves ciLen = 32.
				if(enciphered.Length < IVLength + MACLength) throw new SecuritySerializationException("E2785-18: protected input data is too short.");

				byte[] IV = new byte[IVLength];

				System.Array.Copy(enciphered, 0, IV, 0, IV.Length);

				// Digest
				byte[] ci;
				var ciLen = enciphered.Length - IVLength - MACLength;

				byte[] digest = new byte[MACLength];

				System.Array.Copy(enciphered, IVLength + ciLen, digest, 0, MACLength);

				using(var h = CreateMAC())
					{
						h.TransformFinalBlock(enciphered, IVLength, ciLen);

						ci = h.Hash;
					}

				// The MAC is compared in fixed time before any decryption, so mismatching input
				// never reaches the cipher.
				if(!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(ci, digest))
					throw new SecurityProtocolException("E3743-05: data protection MAC error.");

				byte[] plain;

				using(var t = _aes.CreateDecryptor(_key, IV))
					{
						plain = t.TransformFinalBlock(enciphered, IVLength, ciLen);
					}

				return plain;
			}

		/// <inheritdoc/>
		public System.IO.Stream Protect(System.IO.Stream stream, StreamProtectOptions options = null)
			{
				var IV = GetIV();

				byte[] mac;

				using(var t = _aes.CreateEncryptor(_key, IV))
				using(var m = CreateMAC())
				{
					var to = new System.IO.MemoryStream();

					to.Write(IV);

					var buffer = new ProtectionBuffer(BufferSize);
					do
						{
							// Each pass MACs the transformed bytes, so here too the MAC covers
							// ciphertext rather than plaintext.
							buffer
								.Read(stream)
								.Transform(t)
								.MAC(m)
								.Write(to);
						}
					while(!buffer.IsLastBlock);
					// After the last input chunk, the buffer gets one more Transform, MAC and
					// Write pass for the final block before the hash is read.
					buffer
						.Transform(t) // final block
						.MAC(m)
						.Write(to);

					mac = m.Hash;

					// MAC

					to.Write(mac);

					to.Position = 0;

					return to;
				}
			}

		/// <inheritdoc/>
		public System.IO.Stream UnProtect(System.IO.Stream stream, StreamProtectOptions options = null)
			{
				var len = stream.Length;
				if(len < IVLength + MACLength) throw new SecuritySerializationException("E2785-19: protected input data is too short.");

				var IV = new byte[IVLength];
				stream.Read(IV, 0, IV.Length);

				byte[] mac;

				var m = CreateMAC();
				var t = _aes.CreateDecryptor(_key, IV);

				var to = new System.IO.MemoryStream();
				var buffer = new ProtectionBuffer(BufferSize);

				// This is the ciphertext length without the header IV and the trailing MAC. The
				// stream must start at its beginning, since Length counts the whole input.
				long i = len - IVLength - MACLength;

				while(i > 0)
					{
						// The MAC is fed before decryption, so it again covers ciphertext.
						// Plaintext accumulates in the output but is returned only after the MAC
						// matches.
						buffer.Read(stream, i).MAC(m).Transform(t).Write(to);
						i -= buffer.BytesAvailable;
					}

				buffer.MAC(m).Transform(t).Write(to);

				mac = m.Hash;

				var p = new byte[MACLength];
				stream.Read(p, 0, p.Length);

				// A mismatch here throws a plain Exception, unlike the SecurityProtocolException
				// thrown by the byte-array UnProtect.
				if(!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(p, mac)) throw new System.Exception("MAC error.");
				
				to.Position = 0;
				return to;
			}

		private byte[] GetIV()
		{
			byte[] IV;

			if(_staticiv == null)
				{
					IV = new byte[IVLength];
								
					if(_ivsource == null)
						{
							System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(IV);
						}
					else _ivsource.GetIV(IV);
				}
			else IV = _staticiv;

			return IV;
		}

		private System.Security.Cryptography.HashAlgorithm CreateMAC()
			{
				// A new keyed HMAC per call keeps separate Protect and UnProtect runs from sharing
				// hash state.
				var mac = new System.Security.Cryptography.HMACSHA256(); // hmac

				mac.Key = _key;

				return mac;
			}

		#region IKeyedCipher
		public byte[] EncryptBlock(byte[] counter)
			{
				// In ECB the IV argument has no effect; the key passed is the current _key.
				using(var e = _aesecb.Value.CreateEncryptor(_key, _aesecb.Value.IV)) return e.TransformFinalBlock(counter, 0, counter.Length);
			}

		#endregion

		public void SetIV(byte[] iv)
		{
			// Unlike a generated IV, this one stays in effect for every Protect until it is
			// replaced.
			_staticiv = iv; // null is accepted too.
		}

	}
}
