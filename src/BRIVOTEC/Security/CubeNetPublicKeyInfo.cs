using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Common;

using BRIVOTEC.Exceptions;

namespace BRIVOTEC.Security
{
    /// <summary>Represents a pair of public-key attributes for the <see cref="CubeNet"/>.</summary>
    [ObjectDebugCompact]
    public abstract class CubeNetPublicKeyInfo
    {
        /// <summary>
        /// Gets the public-key as a byte-array.
        /// </summary>
        public abstract byte[] Encoded { get; }
        
        /// <summary>
        /// Gets the format of the public-key information.
        /// </summary>
        public abstract CubeNetKeyFormat Format { get; }

        /// <summary>
        /// Gets the public-key certificate.
        /// </summary>
        public abstract X509Certificate2 KeyCertificate { get; }

        /// <summary>
        /// Gets the public-key identifier in HEX.
        /// </summary>
        public abstract string KeyIdentifier { get; }

        /// <summary>
        /// Gets a flag that is true if the object provides information about a private key-pair.
        /// </summary>
        public virtual bool HasPrivateKey { get => false; }

        /// <summary>
        /// Gets the key-pair object if [HasPrivateKey] is true.
        /// </summary>
        public virtual AsymmetricAlgorithm KeyObject { get => null; }
    }
}
