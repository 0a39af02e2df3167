using System;
using System.IO;
using Common;
using Security.Interfaces;
using Security.Methods;
using Security.Methods.Symmetric;

namespace Security
{
	/// <summary>
	/// Factory class for encryption of secrets using keys.
	/// </summary>
	public class EncryptionFactory
	{
		/// <summary>
		/// Create a new encryption key handle.
		/// </summary>
		/// <param name="sp">The service provider.</param>
		/// <returns>The <see cref="IEncryptionKeyHandle">encryption key handle</see> that was created.</returns>
		public IEncryptionKeyHandle CreateEncryptionKey(IServiceProvider sp)
		{
			return new KeyCryptogram2(sp);
		}

		/// <summary>
		/// Import encryption key from the serialized data.
		/// </summary>
		/// <param name="sp">The service provider.</param>
		/// <param name="data">The data to be imported.</param>
		/// <returns>The imported <see cref="IEncryptionKeyHandle">encryption key handle</see>.</returns>
		public IEncryptionKeyHandle ImportEncryptionKey(IServiceProvider sp, byte[] data)
		{
			// Reads only the leading variable-length integer to pick a type; the full buffer,
			// identifier included, is then handed to ImportCryptogram.
			var sif = (SecuritySerializationIdentifier)(int)new MemoryStream(data).ReadVarInteger();

			IEncryptionKeyHandle handle;

			// Only KeyCryptogram1675 data is accepted, and it is loaded as KeyCryptogram2; any
			// other identifier throws.
			if (sif == SecuritySerializationIdentifier.KeyCryptogram1675)
			{
				handle = new KeyCryptogram2(sp);
			}
			else
			{
				throw new NotSupportedException("E2405-16: cryptogram type "+sif+" was not supported.");
			}

			handle.ImportCryptogram(data);
			return handle;
		}

		/// <summary>
		/// Create an encrypted handle using digest of the original keystore key.
		/// </summary>
		/// <param name="originaldigest">The original key digest from keystore.</param>
		/// <returns>The <see cref="ISymmetricKeyHandle">symmetric key</see>.</returns>
		public ISymmetricKeyHandle CreateOriginalDigestSymmetricKey(byte[] originaldigest)
		{
			return new OriginalDigestSymmetricKey(originaldigest);
		}
	}
}
