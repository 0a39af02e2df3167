/*
 * Implements AES-GCM style protection on top of a raw AES-ECB block cipher. SetKey derives the
 * hash subkey H by encrypting a zero block; GHASH over H and EncryptBlock are then available to
 * ProtectStream and UnProtectStream, which receive this instance and the options. The byte-array
 * methods pipe through those streams. A key argument may also supply a static IV, which GenerateIV
 * hands out once, or ask for IV and tag to be omitted by default. AesKeyStream builds counter-mode
 * key streams whose IV is the encrypted counter base.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Common;

using Security.Algorithms;
using Security.Algorithms.GHASH;
using Security.Exceptions;

namespace Security.Protection
{
	using Security.Interfaces;
	using Security.Interfaces.Algorithms;
	using Security.Interfaces.Protection;
	using Security.Protection.Streams;

	/// <summary>
	/// Algorithm AES GCM (Galois/Counter Mode).
	/// </summary>
	/// <remarks>
	/// https://en.wikipedia.org/wiki/Galois/Counter_Mode
	/// </remarks>
	[ObjectFactory]
	public class AesGcmEncryption : ProtectionBase,
		IProtocolProtection,
		ISecurityStreamProtectionSetup,
		IStreamProtectionSupport,
		IKeyStreamFactory
	{
		private readonly
			Aes
			_aes;

		private readonly int       _blocksize;
		private ICryptoTransform   _encrypt;
		private ICryptoTransform   _decrypt;
		private byte[]             _keymat;
		private byte[]             _h;
		private byte[]             _nextiv;
		private StreamProtectOptions _options;

		public int BlockSizeExponent => 4; // 128bit

		public override int BlockSize => _blocksize;

		public override int KeyLength =>32;

		public int TagSize => BlockSize;

		/// <inheritdoc/>
		public virtual bool IsRandomAccessSupported => false;

		/// <summary>
		/// Null until a key is set; after that it is a short form of SHA-256 over H, so instances
		/// keyed alike report the same ID.
		/// </summary>
		public string ID 
			{ 
				get 
					{ 
						var h = _h;
						if(h == null) return null;

						var id = h.ToSHA256();
						if(id == null) return null;

						return DigestFormatter.To7String(id);
					} 
			}

		/// <summary>
		/// Guards SetKey, EncryptBlock and DecryptBlock so the shared transforms and key material
		/// are used by one thread at a time.
		/// </summary>
		private readonly
			object _syncroot = new object();

		public AesGcmEncryption()
			{
				_aes = Aes.Create();

				// ECB without padding makes the instance a plain 16-byte block cipher for
				// EncryptBlock and DecryptBlock.
				_aes.Mode    = CipherMode.ECB;
				_aes.Padding = PaddingMode.None;

				_blocksize   = _aes.BlockSize >> 3;
			}

		public override string ToString()
			{
				if(this._encrypt != null) return GetType().Name + "(" + DigestFormatter.To7String(_h.ToSHA256()) + ")";
				else return GetType().Name;
			}

		/// <inheritdoc/>
		public void SetKey(object argument)
			{
				lock(_syncroot)
					{
						this._keymat = GetKeyFromArgument(argument);

						// The zero IV has no effect in ECB mode.
						this._encrypt = _aes.CreateEncryptor(_keymat, new byte[16]);

						// H is E_K of an all-zero block, the subkey later handed to GHASHFactory.
						_h = this.EncryptBlock(new byte[16]);

						if(argument is ISymmetricKeyStaticIV iv)
						{
							var x = new byte[BlockSize];
							iv.GetIV(x);

							SetIV(x);
						}

						if(argument is ISymmetricKeyWithNoIVATAG)
						{
							// These options apply whenever the stream Protect or UnProtect get no
							// explicit options.
							_options = new StreamProtectOptions{ OmitIV = true, OmitTag = true };
						}
					}
			}

		/// <inheritdoc/>
		public byte[] Protect(byte[] plain)
			{
				Validate();

				byte[] result;

				using(var from = new MemoryStream(plain))
				using(var to   = new MemoryStream())
					{
						Protect(from).CopyTo(to);
 
						result = to.ToArray();
					}

				return result;
			}

		/// <inheritdoc/>
		public byte[] UnProtect(byte[] enciphered)
			{
				Validate();

				var r = new MemoryStream();
				UnProtect(new MemoryStream(enciphered)).CopyTo(r);

				return r.ToArray();
			}

		/// <inheritdoc/>
		public Stream Protect(Stream input, StreamProtectOptions options = null)
			{
				return new ProtectStream(this, input, options ?? _options);
			}

		/// <inheritdoc/>
		public Stream UnProtect(Stream input, StreamProtectOptions options = null)
			{
				return new UnProtectStream(this, input, options ?? _options);
			}

		/// <summary>
		/// Block Cipher.
		/// </summary>
		public byte[] EncryptBlock(byte[] block)
			{
				lock(_syncroot)
				{
					var e = _encrypt;

					if(e == null) throw new InvalidOperationException("E2290-07: protection [" + this + "] key was not set.");

					var r = new byte[BlockSize];
					// Exactly BlockSize bytes are read from block, so a shorter array throws and
					// any bytes past 16 are ignored.
					e.TransformBlock(block, 0, BlockSize, r, 0);

					return r;
				}
			}

		/// <inheritdoc/>
		public byte[] DecryptBlock(byte[] block)
			{
				var result = new byte[BlockSize];
				lock(_syncroot)
				{
					// The decryptor is created on first use from the stored key material.
					if(_decrypt == null) _decrypt = _aes.CreateDecryptor(_keymat, new byte[BlockSize]);

					_decrypt.TransformBlock(block, 0, BlockSize, result, 0);
				}

				return result;
			}

		public void SetIV(byte[] iv)
		{
			if(iv == null || iv.Length != BlockSize) throw new ArgumentException("E2290-06: protection requires initialization vector.");

			this._nextiv = iv;
		}

		IGHASH IStreamProtectionSupport.CreateGHASH()
			{
				return GHASHFactory.Create(_h);
			}

		/// <summary>
		/// Returns the preset initialization vector once, otherwise a random one.
		/// </summary>
		public virtual byte[] GenerateIV()
			{
				byte[] iv;

				if(_nextiv == null) 
					{
						iv = new byte[BlockSize];

						System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(iv);
					}
				else
					{
						iv = this._nextiv;
						_nextiv = null; // init next only
					}

				return iv;
			}

		private void Validate()
		{
			if(_encrypt == null) throw new InvalidOperationException("encryption key was not set.");
		}

		public IKeyStream CreateKeyStream()
			{
				return new AesKeyStream(this).Create(); 
			}

		public IKeyStream OpenKeyStream(byte[] iv)
			{
				return new AesKeyStream(this).Initialize(iv);
			}
	}

	/// <summary>
	/// Counter-mode key stream driven by the parent's block cipher, where block i of the stream is
	/// E(counterbase + i), starting at i = 1.
	/// </summary>
	internal class AesKeyStream : KeyStream
	{
		private byte[]           _counterbase;
		private AesGcmEncryption _parent;

		public override int BlockSize => _parent.BlockSize;

		public AesKeyStream(AesGcmEncryption parent)
			{
				_parent = parent;
			}

		public KeyStream Create()
			{
				_counterbase = new byte[BlockSize];
				System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(_counterbase);

				// The last 4 bytes of the random base are overwritten with _magic in BitConverter
				// byte order, and Initialize checks for them after decrypting an IV.
				Array.Copy(BitConverter.GetBytes(_magic), 0, _counterbase, BlockSize - 4, 4);

				// The published IV is the encrypted counter base. Because CalculateBlock starts at
				// offset 1, E(counterbase) itself is never a key-stream block.
				IV = _parent.EncryptBlock(_counterbase);

				return this;
			}

		public KeyStream Initialize(byte[] iv)
			{

				IV = iv;

				_counterbase = _parent.DecryptBlock(iv);

				// A wrong key or a corrupted IV decrypts to a base without the marker and is
				// rejected here.
				if(BitConverter.ToInt32(_counterbase, BlockSize - 4) != _magic)
					throw new SecuritySerializationException("E2146-33: security header integrity validation error [" + this.GetType().Name +  "].");

				return this;
			}

		protected override void CalculateBlock(byte[] buffer)
			{
				// Example: Position 40 with 16-byte blocks gives i = 1 + 2 = 3, so this block is
				// E(counterbase + 3).
				var i = (1 + Position / BlockSize);

				Array.Copy(_counterbase, buffer, BlockSize);

				CounterModeOperation.Add(buffer, i);

				var x = _parent.EncryptBlock(buffer);

				Array.Copy(x, buffer, x.Length);
			}


		private static int _magic = 0x5f471fab;
	}
}
