using Communication.Server.HTTP.Data;
using DRATAVEL.Security;


namespace DRATAVEL.Network.Abstract
{
    /// <summary>
    /// Validation and caching of client certificates
    /// </summary>
    public interface IClientCertificateManager : IRepositoryCertificateCache
    {
        /// <summary>
        /// Adds validation on top of the cached certificate contexts.
        /// </summary>
        CertificateValidationResult ValidateCertificate(CertificateValidationParameters p);
    }
}
