using System;
using System.Security.Cryptography;
using DORLERIA.Security.Data;
using Common;
using Security.Interfaces;

namespace DORLERIA.Security.Collections
{
    /// <summary>
    /// provides collection cryptogram protection key
    /// </summary>
    internal class CollectionProtectionKey : ICollectionProtectionKey, ISymmetricKeyHandle
    {
		#region Initialization

		/// <summary>
		/// The cryptogram is never null once constructed, but its KeyMaterial may be.
		/// </summary>
		private readonly CryptogramContent _cryptogram;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="CollectionProtectionKey" /> class.
		/// </summary>
		/// <param name="cryptogram">the collection cryptogram</param>
		private CollectionProtectionKey(CryptogramContent cryptogram)
		{
			// Construction is private, so keys come only from CreateNew or Load.
			_cryptogram = cryptogram ?? throw new ArgumentNullException(nameof(cryptogram));
		}

		#endregion
		#region Public Interface

		/// <summary>
		/// get CPK key identifier
		/// </summary>
		public string KeyIdentifier => _keymaterial.ToSHA256().ToSHA1().ToBase32();

		/// <summary>
		/// get default protection algorithm
		/// </summary>
		public static string DefaultProtectionAlgorithm => "Aes3424Protection";
		
		/// <summary>
		/// get protection algorithm
		/// </summary>
		public string ProtectionAlgorithm => DefaultProtectionAlgorithm;
		
		/// <summary>
		/// get publication time: the creation time of a new key, or the time of the publication a
		/// key was loaded from
		/// </summary>
		public DateTime PublicationTime { get; internal set; }

		/// <summary>
		/// get key material
		/// </summary>
		private byte[] _keymaterial => _cryptogram.KeyMaterial;

		/// <summary>
		/// create a new CPK
		/// </summary>
		/// <returns>CPK</returns>
		public static CollectionProtectionKey CreateNew()
		{
			// New keys are 32 random bytes from the platform's cryptographic generator.
			var cryptogram = new CryptogramContent();

			cryptogram.Algorithm = DefaultProtectionAlgorithm;
			cryptogram.KeyMaterial = new byte[32];

			RandomNumberGenerator.Create().GetBytes(cryptogram.KeyMaterial);

			return new CollectionProtectionKey(cryptogram) { PublicationTime = DateTime.UtcNow };
		}

		/// <summary>
		/// load a cryptogram from the key material
		/// </summary>
		/// <param name="cryptogram">the cryptogram content</param>
		/// <returns>loaded CPK</returns>
		public static CollectionProtectionKey Load(CryptogramContent cryptogram)
		{
			// The cryptogram is used as given, with no check of its algorithm or key length.
			return new CollectionProtectionKey(cryptogram);
		}

		/// <summary>
		/// load a cryptogram from the key material
		/// </summary>
		/// <param name="keymaterial">key material</param>
		/// <returns>loaded CPK</returns>
		public static CollectionProtectionKey Load(byte[] keymaterial)
        {
			// The algorithm stays null here, but ProtectionAlgorithm always reports the default
			// regardless of the cryptogram.
			return new CollectionProtectionKey(new CryptogramContent{ KeyMaterial = keymaterial });
        }

        /// <summary>
        /// Hands out the internal key array itself, so changing the returned bytes changes the key.
        /// </summary>
        byte[] ISymmetricKeyHandle.GetKey()
        {
            return GetKeyMaterial();
        }

        #endregion
		#region Internal Interface

        /// <summary>
        /// Same array as the key handle returns.
        /// </summary>
        internal byte[] GetKeyMaterial()
        {
            return _keymaterial;
        }

        #endregion
    }
}
