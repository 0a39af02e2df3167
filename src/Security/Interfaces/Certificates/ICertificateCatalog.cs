using System;
using System.Security.Cryptography;
using Security.Interfaces.Certificates;
using Serialization.BER;

namespace Security.Interfaces.Certificates {
    /// <summary>
    /// Represents a certificate corpus that supports access to its certificates by ID
    /// </summary>
    
    public interface ICertificateCatalog:
        ICertificateCollection, System.IServiceProvider {

        /// <summary>
        /// Looks up one certificate by its key identifier.
        /// </summary>
        ICertificate LookupByID(byte[] keyid);

        /// <summary>
        /// Returns the certificates that were issued by the given CA.
        /// </summary>
        ICertificate[] LookupByCA(ICertificate cacert);

        ICertificate[] LookupByCA(byte[][] ids);
    }
}
