using Security.Interfaces.Passwords;
using Security.P4363;

namespace DORLERIA.Security.Data
{
    /// <summary>
    /// extend the credential parameters
    /// </summary>
    public class CredentialParameters : ICredentialParameters
    {
        /// <summary>
        /// Mixes properties and public fields; the fields are not part of ICredentialParameters.
        /// </summary>
        public string CertHash { get; set; }                // the certificate hash
        public string SecurityDirectory { get; set; }       // the security directory
        public string FileName { get; set; }                // the pkcs#12 filename
        public string Name { get; set; }                    // the user name
        /// <summary>
        /// Consulted alongside UseStore to choose the certificate store.
        /// </summary>
        public bool UseMachineStore;                        // flag to use the machine certificate store
        public IPasswordHandle Password { get; set; }       // the password for sealing the pkcs#12 file
        public string StoreName { get; set; }               // the user certificate store name
        public string RepositoryURI;                        // the repository URI
        public bool UseStore;                               // flag to read from store, not file
        /// <summary>
        /// Raw pkcs#12 bytes, an alternative to reading FileName.
        /// </summary>
        public byte[] Pkcs12Content;                        // pkcs#12 content
        public bool OverwriteExisting;                      // flag indicating to overwrite an existing credential
        public string[] ExtendedKeyUsage;                   // the extended key usage arrays
        public string Algorithm;                            // the encryption algorithm
        public int NumberOfBits;                            // the number of encryption bits
    }

}
