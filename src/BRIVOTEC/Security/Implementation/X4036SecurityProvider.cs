using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BRIVOTEC.Security.Data;
using Common;

namespace BRIVOTEC.Security.Implementation
{
    /// <summary>
    /// Provides asymmetric key and certificate validation, signature, and CMS services.
    /// </summary>
    [ObjectFactory(0)]
    public class X4036SecurityProvider : CubeNetSecurityProvider
    {
        /// <summary>
        /// Local identifier.
        /// </summary>
        public int ID { get; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public X4036SecurityProvider()
        {
            ID = ObjectNumberFactory.GetNextID();
        }

        /// <summary>
        /// Returns a string for this security provider.
        /// </summary>
        public override string ToString()
        {
            return base.ToString() + "(" + ID + ")";
        }

        /// <summary>
        /// Loads an RSA public or private key.
        /// </summary>
        /// <param name="rsa">RSA crypto service provider.</param>
        /// <returns>Returns the public key information record.</returns>
        protected override CubeNetPublicKeyInfo LoadRsaKey(RSA rsa)
        {
            var private_ = false;
            var encoded = Encode(rsa, SecurityFormat.SubjectPublicKey);
            // RSA key identifiers come from the converter, while EC identifiers come from a SHA-1
            // hash of the encoded key, so the same key material does not give matching identifiers
            // across key types.
            var key_id = CubeNetSecurityConverter.GetKeyIdentifier(encoded).ToBase32();

            private_ = IsPrivateKeyAvailable(rsa);

            return new X4036PublicKeyInfo(key_id, rsa, encoded, private_, CubeNetKeyFormat.SubjectPublicKey);
        }

        /// <summary>
        /// Loads an ECDsa private key.
        /// </summary>
        /// <param name="ec">ECDsa crypto service provider.</param>
        /// <returns>Returns the public key information record.</returns>
        protected override CubeNetPublicKeyInfo LoadECKey(ECDsa ec)
        {
            var private_ = false;
            var encoded = Encode(ec, SecurityFormat.SubjectPublicKey);
            var key_id = encoded.ToSHA1().ToBase32();

            private_ = IsPrivateKeyAvailable(ec);

            return new X4036PublicKeyInfo(key_id, ec, encoded, private_, CubeNetKeyFormat.SubjectPublicKey);
        }

        /// <summary>
        /// Loads an RSA certificate and returns its public key information.
        /// </summary>
        /// <param name="cert">RSA X509 certificate.</param>
        /// <returns>Returns the public key information record.</returns>
        protected override CubeNetPublicKeyInfo LoadX509Certificate(X509Certificate2 cert)
        {
            var private_ = false;
            var encoded = cert.RawData;
            var key_id = CubeNetSecurityConverter.GetKeyIdentifier(cert).ToBase32();
            AsymmetricAlgorithm key;

            // Private keys are tried first, public keys last:

            var rsa = cert.GetRSAPrivateKey();

            if (rsa != null)
            {
                key = rsa;
                // Getting a private-key object back does not prove the key can be used, so
                // availability is checked separately.
                private_ = IsPrivateKeyAvailable(rsa);
            }
            else
            {
                var ec = cert.GetECDsaPrivateKey();

                if (ec != null)
                {
                    key = ec;
                    private_ = IsPrivateKeyAvailable(ec);
                }
                else
                {
                    key = cert.GetRSAPublicKey();

                    if (key == null)
                    {
                        key = cert.GetECDsaPublicKey();
                    }
                }
            }

            return new X4036PublicKeyInfo(key_id, key, encoded, private_, CubeNetKeyFormat.X509EncodedCertificate, cert);
        }
    }
}
