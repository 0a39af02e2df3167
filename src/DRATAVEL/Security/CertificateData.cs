namespace DRATAVEL.Security
{
    /// <summary>
    /// Certificated lookup result class.
    /// </summary>
    public class CertificateData
    {
        /// <summary>
        /// Form of the certifcate to be applied to the <see cref="Encoded"/> value.
        /// </summary>
        public string CertificateType;

        /// <summary>
        /// Certificate encoded for a specific <see cref="CertificateType"/>.
        /// </summary>
        public byte[] Encoded;

        /// <summary>
        /// Host specific identifier corresponting to the certificate.
        /// </summary>
        public string KeyIdentifier;
    
        /// <summary>
        /// Owner of the certificate.
        /// </summary>
        public string UserName;
    }
}
