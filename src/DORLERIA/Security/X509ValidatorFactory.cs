using DORLERIA.Security;
using DORLERIA.Security.Abstract;
using DORLERIA.Security.Chain;
using Common;
using System;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security
{
    /// <summary>
    /// Factory class to provide chain validation.
    /// </summary>
    public static class X509ValidatorFactory
    {
        /// <summary>
        /// Create new chain validator for the given trust manager and certificates.
        /// </summary>
        public static IChainValidator CreateChainValidator(ICertificateTrustManager trust, X509Certificate2Collection argcerts)
        {
            return new PfxChainValidator(trust, argcerts);
        }

        /// <summary>
        /// Create new chain validator for the given certificates.
        /// </summary>
        public static IChainValidator CreateChainValidator(params X509Certificate2[] argcerts)
        {
            return new PfxChainValidator(argcerts);
        }

        /// <summary>
        /// Create new chain validator for the given certificates.
        /// </summary>
        public static IChainValidator CreateChainValidator(X509Certificate2Collection argcerts)
        {
            return new PfxChainValidator(argcerts);
        }

        /// <summary>
        /// Clone certificate safely (CopyWithPrivateKey).
        /// </summary>
        private static X509Certificate2 CloneCertificate(X509Certificate2 certificate)
        {
            // The copy starts from raw bytes only, so no private key or store link carries over
            // until the step below.
            X509Certificate2 newcert = new X509Certificate2(certificate.RawData);

            if (certificate.HasPrivateKey)
            {
                // only an RSA private key is copied to the clone:
                if (certificate.GetRSAPrivateKey() == null)
                    throw new NotSupportedException();

                newcert = newcert.CopyWithPrivateKey(certificate.GetRSAPrivateKey());
            }
            return newcert;
        }
    }
}
