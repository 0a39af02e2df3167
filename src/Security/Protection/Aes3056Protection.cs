/*
 * Provides AES-128 protection whose output is the IV followed by the CBC/PKCS7 encryption of the
 * plaintext with a 16-byte value appended. That value is the ECB encryption of the IV under the
 * same key. UnProtect decrypts the data, splits off the last 16 plaintext bytes and compares them
 * with the value recomputed from the header IV. A preset IV from SetIV serves one Protect call;
 * otherwise GenerateRandomIV supplies one.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Common;

using Security.Exceptions;
using Security.Interfaces;

namespace Security.Protection
{
	public class Aes3056Protection : ProtectionBase, IProtocolProtection
	{
		private byte[] _iv;
		private byte[]       _key;
		private Lazy<Aes>    _ecb;
		private Lazy<Aes>    _cbc;

		/// <inheritdoc/>
		public override int BlockSize => 16;

		/// <inheritdoc/>
		public override int KeyLength => 16;

		protected Aes ECB => _ecb.Value;

		protected Aes CBC => _cbc.Value;

		public Aes3056Protection()
			{
				Reset();
			}

		/// <inheritdoc/>
		public override string ToString()
			{
				return this.GetType().Name + "(" + DigestFormatter.To7String(_key) + ")";
			}

		private void Trace(string message)
			{
				Log.Debug("[{0,-30}] {1}", this, message);
			}

		private void Reset()
			{
				// Both Lazy instances are replaced rather than reused for two reasons. The ECB
				// cipher copies _key when it is created. A Lazy whose factory threw the
				// key-required error keeps rethrowing it. Only fresh instances therefore see a
				// newly set key.
				_ecb = new Lazy<Aes>(CreateECB);
				_cbc = new Lazy<Aes>(CreateCBC);
			}

		private void EnsureKey()
			{
				if(_key == null)
					throw new ProtectionException("E3056-02: protection [" + this + "] key required.");
			}

		public void SetIV(byte[] iv)
			{
				_iv = iv;
			}

		/// <inheritdoc/>
		public void SetKey(object key)
			{
				var k = GetKeyFromArgument(key);

				// Extract the first 128bit [relevant] only.

				if(16 < k.Length)
				{
					// Longer key material keeps only its leading 16 bytes, so a 32-byte argument
					// is cut in half; shorter material is kept as given.
					k = k.Extract(0, 16);
				}

				// Replacing an existing key is logged but still allowed.
				if(_key != null)
				{
					// Somebody is tempering with the settings!

					Log.Restraint("R3224-16: [{0}] key is being replaced!", this);
				}

				_key = k;

				Reset();
			}

		private Aes CreateCBC()
			{
				EnsureKey();

				var aes = Aes.Create();

				aes.Mode    = CipherMode.CBC;
				aes.Padding = PaddingMode.PKCS7;

				return aes;
			}

		private Aes CreateECB()
			{
				EnsureKey();

				var aes = Aes.Create();

				aes.Mode    = CipherMode.ECB;
				aes.Padding = PaddingMode.None;
				aes.Key     = _key;

				return aes;
			}

		#region IKeyedCipher

		public byte[] EncryptBlock(byte[] counter)
			{
				// ECB without padding through TransformFinalBlock needs an input length that is a
				// multiple of 16; the 16-byte IV yields exactly one block.
				using(var e = ECB.CreateEncryptor()) return e.TransformFinalBlock(counter, 0, counter.Length); 
			}

		public byte[] DecryptBlock(byte[] counter)
			{
				using(var d = ECB.CreateDecryptor()) return d.TransformFinalBlock(counter, 0, counter.Length); 
			}

		#endregion

		#region Protection

		/// <inheritdoc/>
		public byte[] Protect(byte[] plain)
			{
				var IV = _iv ?? GenerateRandomIV();

				var authsecret = DeriveSecretIV(IV);

				using(var to = new MemoryStream())
				using(var tr = CBC.CreateEncryptor(_key, IV))
					{
						using(var cs = new CryptoStream(to, tr, CryptoStreamMode.Write))
							{
								// The IV goes straight to the memory stream before any ciphertext,
								// so it forms the plain 16-byte header that UnProtect reads back.
								to.Write(IV); 
								cs.Write(plain, 0, plain.Length);
								cs.Write(authsecret);
							}

						// This is read only after the CryptoStream is disposed, so the final
						// padded block is already written. MemoryStream.ToArray still works on a
						// closed stream.
						var result = to.ToArray();

						_iv = null; // release

						return result;
					}

			}

		/// <inheritdoc/>
		public byte[] UnProtect(byte[] enciphered)
			{
				var IV0 = enciphered.Extract(0, 16);

				var authsecret = DeriveSecretIV(IV0);

				using(var to = new MemoryStream())
				using(var tr = CBC.CreateDecryptor(_key, IV0))
				using(var cs = new CryptoStream(to, tr, CryptoStreamMode.Write))
					{
						cs.Write(enciphered, 16, enciphered.Length - 16);
						// FlushFinalBlock strips the PKCS7 padding first, so the trailing 16 bytes
						// read next are the appended value.
						cs.FlushFinalBlock();

						// Authentication tag
						var digest = new byte[16];
						to.Position = to.Length - 16;
						to.Read(digest, 0, 16);
						to.SetLength(to.Length - 16);

						if(!CryptographicOperations.FixedTimeEquals(authsecret, digest))
							throw new ProtectionException("E3056-01: protection authentication-tag mismatch.");

						return to.ToArray();
					}
			}

		#endregion

		private byte[] DeriveSecretIV(byte[] iv0)
			{
				return EncryptBlock(iv0);
			}
	}
}
