/*
 * Base for symmetric protections: it turns a caller's key argument into raw key bytes and creates
 * random IVs one block long.
 */
using Security.Interfaces;
using System;
using System.Security.Cryptography;

namespace Security.Protection
{
	public abstract class ProtectionBase
	{
		public abstract int BlockSize { get; }

		public abstract int KeyLength { get; }

		/// <summary>
		/// Checks in order for a byte array (returned as is), key data, then a key handle; null and
		/// any other type throw with different messages.
		/// </summary>
		protected byte[] GetKeyFromArgument(object argument)
		{
			var ba = argument as byte[];

			if ( ba != null ) {
				return ba;
			}

			var keydata = argument as IEncryptionKeyData;

			if ( keydata != null ) {
				return keydata.GetSymmetricKey();
			}

			if ( argument is ISymmetricKeyHandle sk ) {
				return sk.GetKey();
			}

			if ( argument == null) {
				throw new ArgumentException("E4581-30: protection argument required.");
			}

			throw new ArgumentException("E2466-06: protection [" + this + "] cannot derive symmetric-key from [" + argument + "].");
		}

		protected byte[] GenerateRandomIV() {
			var iv = new byte[BlockSize];
			var rn = RandomNumberGenerator.Create();
			rn.GetBytes(iv);
			return iv;
		}

	}
}
