/*
 * Internal enum with the same two members as the public P5191CredentialFormat enum: X509 and
 * PublicKey.
 */
namespace Security.P5191.Data
{
    internal enum CertificateFormat
    {
        X509,
        PublicKey
    }
}
