/*
 * Signs and verifies serialized attachment bytes with one X.509 certificate's key, choosing RSA or
 * ECDSA from the certificate's key algorithm OID. Sign uses the private key and Verify the public
 * key, both with SHA-256, so a signature verifies only against the same certificate and bytes. Any
 * other key algorithm throws NotSupportedException.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using Serialization.BER;

namespace DRATAVEL.Security
{
    /// <summary>
    /// X509Certificate2-based <see cref="IAttachmentSigner"/> service implementation.
    /// </summary>
    public class X509AttachmentSigner : IAttachmentSigner
    {
        /// <summary>
        /// Standard OIDs for RSA keys and EC public keys; each Sign and Verify call matches the
        /// certificate's parsed key algorithm against these two.
        /// </summary>
        private static readonly ObjectIdentifier idRSA = ObjectIdentifier.Parse("1.2.840.113549.1.1.1");
        private static readonly ObjectIdentifier idEC = ObjectIdentifier.Parse("1.2.840.10045.2.1");

        /// <summary>
        /// X509 certificate.
        /// </summary>
        public X509Certificate2 Certificate { get; }
    

        /// <summary>
        /// Create <see cref="X509AttachmentSigner"/> from X509 certificate.
        /// </summary>
        /// <param name="c">Associated certificate.</param>
        public X509AttachmentSigner(X509Certificate2 c)
        {
            Certificate = c;
        }
    

        /// <summary>
        /// Virtual method to obtain the RSA private key form the given certificate.
        /// </summary>
        /// <returns>RSA private key.</returns>
        protected virtual RSA GetRSAPrivateKeyOverride()
        {
            // Yields null when the certificate holds no RSA private key, such as a public-only
            // certificate, which becomes an ApplicationException here; derived classes can supply
            // the key another way.
            var r = Certificate.GetRSAPrivateKey();
            if(r == null) throw new ApplicationException("E5110-05: certificate " + 
                Certificate.Subject.Quote() + " private key unavailable.");
            return r;
        }

        /// <summary>
        /// SHA256 sinature.
        /// </summary>
        /// <param name="keyid">Key reference.</param>
        /// <param name="tobesigned">Serialized data to be sigend.</param>
        /// <returns>Signature data.</returns>
        public byte[] Sign(string keyid, byte[] tobesigned)
        {
            byte[] signdata;
            // The algorithm is read again from the certificate on every call rather than cached.
            var keyalg = ObjectIdentifier.Parse(Certificate.GetKeyAlgorithm());

            if (keyalg == idRSA) {
                using (System.Security.Cryptography.RSA rsa = this.GetRSAPrivateKeyOverride())
                {
                    // PKCS#1 v1.5 padding with SHA-256; Verify must use the same padding and hash
                    // or every check fails.
                    signdata = rsa.SignData(tobesigned, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            else if (keyalg == idEC)
            {
                using (var ecdsa = Certificate.GetECDsaPrivateKey())
                {
                    // ECDSA signatures are randomized, so signing the same bytes twice gives
                    // different output that still verifies.
                    signdata = ecdsa.SignData(tobesigned, HashAlgorithmName.SHA256);
                }
            }
            else
            {                
                throw new NotSupportedException("E4931-06: certificate algorithm " + keyalg + " was not supported for attachment signing.");
            }
            return signdata;
        }

        public bool Verify(string keyid, byte[] tobesigned, byte[] verifydata)
        {
            bool success;
            var keyalg = ObjectIdentifier.Parse(Certificate.GetKeyAlgorithm());

            if (keyalg == idRSA) {
                using (var rsa = Certificate.GetRSAPublicKey())
                {
                    // A mismatch returns false rather than throwing.
                    success = rsa.VerifyData(tobesigned, verifydata, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            else if (keyalg == idEC)
            {
                using (var ecdsa = Certificate.GetECDsaPublicKey())
                {
                    success = ecdsa.VerifyData(tobesigned, verifydata, HashAlgorithmName.SHA256);
                }
            }
            else
            {                
                throw new NotSupportedException("E4931-07: certificate algorithm " + keyalg + " was not supported for attachment signing.");
            }
            return success;
        }
    }
}
