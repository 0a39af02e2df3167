using System;
using System.Security.Cryptography.X509Certificates;
using Security.Context;


namespace DRATAVEL.Security
{
    /// <summary>
    /// Cache of security contexts for repository certificates
    /// </summary>
    public interface IRepositoryCertificateCache
    {
        /// <summary>
        /// Calls the factory only when no context is cached for the content key.
        /// </summary>
        ISecurityContext LookupContext(byte[] contentkey, Func<X509Certificate2> factory);
    }
}
