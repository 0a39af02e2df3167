using DORLERIA.Security;
using Common;
using Serialization.BER;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security
{
    /// <summary>
    /// Contains: 
    ///  - GetPrivateKey() method to retrieve the private key from the private key manager cache.
    ///  - DORLERIA proprietary: method to retrieve the key identifier (SHA-1 of the subject public key info).
    /// </summary>
    public static class X509KeyExtensions
    {
        private static bool ShowWarnings =>
                     ClassTrace.IsTraceEnabled(typeof(X509KeyExtensions));

        /// <summary>
        /// Try get the key for the given certificate from the private key cache.
        /// </summary>
        public static T GetPrivateKey<T>(this X509Certificate2 c) where T: class =>
                     PrivateKeyManager.Instance.GetPrivateKey<T>(c.GetDORLERIAKeyIdentifier());

        /// <summary>
        /// Try get the (RSA) key for the given certificate, including support of PFX key cache.
        /// </summary>
        public static RSA GetRSAPrivateKeyDORLERIA(this X509Certificate2 c)
        {
            RSA key;

            // The private-key cache is asked first; the key stored with the certificate is used
            // only as a fallback.
            if ((key = c.GetPrivateKey<RSA>()) == null)
            {
                if (ShowWarnings)
                {
                    // The cache miss is logged only when class tracing is enabled, whereas a miss
                    // on the fallback is always logged.
                    Log.CreateWarning().WithHeader("W5073-29: PFX cached private-key not available.").Submit();
                }
                if ((key = c.GetRSAPrivateKey()) == null)
                {
                    Log.CreateWarning().WithHeader("W5073-30: PFX private-key not available.").Submit();
                }
            }
            return key;
        }

        /// <summary>
        /// Calculate the vendor key identifier for the given certificate: the SHA-1 of the encoded subjectPublicKeyInfo
        /// element of the TBSCertificate.
        /// </summary>
        public static byte[] GetDORLERIAKeyIdentifier(this X509Certificate2 cert)
        {
            // TBSCertificate field 6 is subjectPublicKeyInfo only when the explicit [0] version
            // field is present, as it is in v3 certificates. The hash covers tag and length as
            // well.
            return BERNode.Parse(cert.RawData).Nodes[0].Nodes[6].GetOuterBytes().ToSHA1(); 
        }
    }
}
