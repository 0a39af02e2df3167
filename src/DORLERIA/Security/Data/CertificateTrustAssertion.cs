using DORLERIA.Changes;

namespace DORLERIA.Security.Data
{
    /// <summary>
    /// Marks a certificate, by hash, as trusted.
    /// </summary>
    public class CertificateTrustAssertion
    {
        /// <summary>
        /// The certificate we assert as truthful (trusted).
        /// </summary>
        public byte[] CertHash;
    }
}
