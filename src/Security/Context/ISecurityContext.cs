/*
 * Describes one principal's security context: identity strings, certificate flags, its end
 * X509Certificate2, and a string-keyed attribute bag written with SetAttribute and read back with
 * GetAttribute.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.Context
{
    /// <summary>
    /// Provides basic support for reading and validating context properties (key-value pairs).
    /// </summary>
    public interface ISecurityContext : IServiceProvider
    {
        string UserName { get; }
        string DeviceProtectionMethod { get; }
        string KeyIdentifier { get; }
        string CertificateIdentifier { get; }
        string CommonName { get; }

        bool HasPrivateKey { get; }
        bool IsExportable { get; }
        bool IsSelfSigned { get; }
        bool IsTrustedName { get; }
        X509Certificate2 EndCertificate { get; }

        /// <summary>
        /// The result is typed object, so callers cast it according to the format string they asked
        /// for.
        /// </summary>
        object GetCertificate(string format);
        void SetAttribute(string key, object value);
        object GetAttribute(string key);
    }
}
