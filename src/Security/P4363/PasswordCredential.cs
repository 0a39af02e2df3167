using System;
using System.Security.Cryptography;
using Common;

namespace Security.P4363
{
    /// <summary>
    /// Service instance specific for password-based encryption-key protection.
    /// </summary>
    public class PasswordCredential
        : ICredential, Abstract.ICredentialToService
    {
        /// <summary>
        /// 32 bytes, that is a 256-bit key taken from PBKDF2.
        /// </summary>
        public const Int32 KeyLength = 32;

        public String? Password
        {
            get { return _password; }
            set { SetPassword(value); }
        }

        /// <summary>
        /// Return the credential key naming identifier.
        /// </summary>
        public String? KeyIdentifier { get; set; }

        /// <summary>
        /// Return nothing.
        /// </summary>
        public ICredentialParameters? Parameters { get { return null; } }

        /// <summary>
        /// Return the derived password key for the credential instance.
        /// </summary>
        public IDatabaseKeyHandle PasswordDeriveKey { get { return _pdk.Value; } }

        // CONSTRUCTORS

        /// <summary>
        /// Default constructor for polymorphic JSON extraction.
        /// </summary>
        public PasswordCredential()
        {
            // Every instance gets the same default salt unless Salt is set.
            Salt = "R4249-11_SALT_VALUE".ToSHA256();
            Invalidate();
        }

        IDatabaseProtectionService Security.P4363.Abstract.ICredentialToService.Service { get; set; }

        /// <summary>
        /// Assert and return the database service provider.
        /// </summary>
        /// <exception cref="InvalidOperationException">no association is available.</exception>
        protected IDatabaseProtectionService Service
        {
            // Throws until a service is assigned through the ICredentialToService interface.
            get { return ((Abstract.ICredentialToService)this).Service ?? throw new InvalidOperationException("E4249-14: credential is not associated with a service."); }
        }

        /// <summary>
        /// Return "password-credential".
        /// </summary>
        public string UserName { get { return "password-credential"; } }

        public byte[] Salt { get; set; }

        // MEMBERS

        private Lazy<IDatabaseKeyHandle> _pdk;
        private String? _password;

        // METHODS

        /// <summary>
        /// Invalidate cached values.
        /// </summary>
        private void Invalidate()
        {
            // Only a password change resets the cached key; changing Salt after the key has been
            // read leaves the old key in place.
            _pdk = new(ValidatePDK);
        }

        /// <summary>
        /// Validate and return the password-derived encryption key.
        /// </summary>
        /// <returns>password-derived key handle.</returns>
        private IDatabaseKeyHandle ValidatePDK()
        {
            // PBKDF2 with 10,000 iterations of HMAC-SHA1. It needs both a password and an assigned
            // service. Lazy's default mode caches an exception from here until the password is set
            // again.
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(Password!.ToUTF8(), Salt, 10000, HashAlgorithmName.SHA1))
            {
                return Service.LoadKey(derive.GetBytes(KeyLength));
            }
        }

        /// <summary>
        /// Embed an encryption key into a password-based cryptogram.
        /// </summary>
        /// <param name="argument">input encryption key object.</param>
        /// <returns>cryptogram.</returns>
        /// <exception cref="NotSupportedException">The key did not implement the standard interface.</exception>
        public Byte[] ExportEncryptionKey(IDatabaseKeyHandle argument)
        {
            if (argument is IDatabaseKeyHandleExport export)
            {
                ProtectionKeyMaterial? mkm = export.GetKeyMaterial();
                if (mkm != null)
                {
                    // Only EncryptionKey is written; AlgorithmIdentifier is not kept.
                    Byte[] mbuf = Serialization.ProtectionKeySerializer.SerializeKeyMaterial(mkm);
                    return Service.Protect(PasswordDeriveKey, mbuf);
                }
            }
            // Reached when the key cannot export itself or has no key material.
            throw new NotSupportedException("E4249-10: [" + argument + "] did not support extraction.");
        }

        /// <summary>
        /// Extract a key handle from a password-based cryptogram.
        /// </summary>
        /// <param name="cryptogram">input cryptogram.</param>
        /// <returns>key handle.</returns>
        public IDatabaseKeyHandle ImportEncryptionKey(byte[] cryptogram)
        {
            ProtectionKeyMaterial mkm = Serialization.ProtectionKeySerializer.DeserializeKeyMaterial(Service.UnProtect(PasswordDeriveKey, cryptogram));
            // Import reverses export: unprotect with the password key, parse, then load the raw
            // key bytes.
            return Service.LoadKey(mkm.EncryptionKey!);
        }

        /// <summary>
        /// Set a new password value and invalidate the derived encryption key.
        /// </summary>
        /// <param name="password">password value.</param>
        private void SetPassword(String? password)
        {
            _password = password;
            Invalidate();
        }
    }
}
