using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Security
{
    /// <summary>
    /// Provides a narrow interface from an authentication protocol to the functions that are available on the authentication
    /// host (that are safe or usable in an out of band context)
    /// </summary>
    public interface IAuthenticationProtocolHost : Abstract.ICertificateKeyMap
    {
        /// <summary>
        /// Registers a token under an access ticket; the result may be null.
        /// </summary>
        AccessTokenInfo? Register(IContingentAccessTicket ticket, AccessTokenInfo token, int options);

        /// <summary>
        /// Checks a certificate for the named purpose.
        /// </summary>
        bool Validate(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, string purpose);
    }
}
