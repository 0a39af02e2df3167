/*
 * Extends ICertificate with X.500 distinguished names for the issuer and subject. It adds a Native
 * property typed as the platform's X509Certificate2 for code that needs that type.
 */
using System.Security;
using Security.Interfaces.Certificates;
using Security.Interfaces.Principals;
using Security.X500;
using Security.X509;
using Serialization.BER;
using Security.Methods;
using System.Security.Cryptography.X509Certificates;

namespace Security.Interfaces {
    /// <summary>
    /// Represents a X509 certificate interface
    /// </summary>
    public interface IX509Certificate:
        ICertificate {

        DistinguishedName Issuer { get; }

        DistinguishedName Subject { get; }

        X509Certificate2 Native { get; }
    }
}
