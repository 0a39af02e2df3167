using System.Collections.Generic;
using System.Security.Cryptography;
namespace Security.P4363
{
    /// <summary>
    /// This is the interface to the protection handle for on-disk database services.
    /// </summary>

    public interface IDatabaseKeyHandle
    {
        /// <summary>
        /// The checksum identifies the key, and the handle produces transforms for a given IV.
        /// </summary>
        string Checksum { get; }
        ICryptoTransform CreateEncryptor(byte[] iv);
        ICryptoTransform CreateDecryptor(byte[] iv);
    }

    public interface IDatabaseKeyHandleExport : IDatabaseKeyHandle
    {
        /// <summary>
        /// Exports the raw key material from the handle.
        /// </summary>
        ProtectionKeyMaterial GetKeyMaterial();
    }

    /// <summary>
    /// This is the interface to protection services for on-disk databases (as opposed to web-style where
    /// wireless key handling is required).
    /// 
    /// All instances must define a login hook (as a required method not attribute controlled) so that all service instances
    /// receive credentials during login sequence.
    /// </summary>
    public interface IDatabaseProtectionService
    {
        /// <summary>
        /// The credentials registered through AddCredential.
        /// </summary>
        IEnumerable<ICredential> Credentials { get; }

        IDatabaseKeyHandle CreateKey();
        IDatabaseKeyHandle LoadKey(byte[] keymaterial);
        /// <summary>
        /// Opens a key from the cryptogram made by GenerateKeyCryptogram under the same keyid.
        /// </summary>
        IDatabaseKeyHandle OpenKeyCryptogram(string keyid, byte[] cryptogram);

        byte[] GenerateKeyCryptogram(IDatabaseKeyHandle handle, string keyid);
        /// <summary>
        /// Returns random bytes of the requested length.
        /// </summary>
        byte[] CreateRandom(int length);
        /// <summary>
        /// Protect and UnProtect are inverses under the same handle.
        /// </summary>
        byte[] Protect(IDatabaseKeyHandle handle, byte[] plaintext);
        byte[] UnProtect(IDatabaseKeyHandle handle, byte[] ciphertext);

        void AddCredential(ICredential argument);
        void RemoveCredential(ICredential argument);
        /// <summary>
        /// Finds a registered credential by its key id.
        /// </summary>
        ICredential LookupCredential(string keyid);

    }    

    public interface ICredentialParameters
    {
        /// <summary>
        /// Credential inputs: a name, a password handle and file locations.
        /// </summary>
        string Name { get; }
        Security.Interfaces.Passwords.IPasswordHandle Password { get; }
        string FileName { get; }
        string SecurityDirectory { get; }
    }	
}
