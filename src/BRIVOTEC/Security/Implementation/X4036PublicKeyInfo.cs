using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;

namespace BRIVOTEC.Security.Implementation
{
    /// <summary>
    /// Implements the key information structure for moving key objects
    /// around the CUBE implementation.
    /// </summary>
    public class X4036PublicKeyInfo : CubeNetPublicKeyInfo
    {
        /// <summary>
        /// Flag for enabling key cloning.
        /// </summary>
        public static bool EnableKeyCloning = false;

        /// <summary>
        /// Exported RSA parameters when the key was cloned.
        /// </summary>
        private readonly RSAParameters _rsaparams;

        /// <summary>
        /// Reference of the original key if there is one, or else `null` if there isn't.
        /// </summary>
        private readonly AsymmetricAlgorithm _originalkey;

        /// <summary>
        /// Lazy reference to certificate.
        /// </summary>
        private readonly Lazy<X509Certificate2> _keycertificate;

        /// <summary>
        /// Certificate parameter from constructor.
        /// </summary>
        private readonly X509Certificate2 _givencert;

        /// <summary>
        /// Local identifier.
        /// </summary>
        private readonly int _id;

        /// <summary>
        /// Key certificate for identification purposes.
        /// </summary>
        public override X509Certificate2 KeyCertificate
        {
            get { return _keycertificate.Value; }
        }

        /// <summary>
        /// Identifier for the asymmetric key.
        /// </summary>
        public override string KeyIdentifier { get; }

        /// <summary>
        /// RSA or ECDsa object.
        /// </summary>
        public override AsymmetricAlgorithm KeyObject
        {
            get { return GetKeyObject(); }
        }

        /// <summary>
        /// Encoded value encoded value of the key, in a format dependent on the type.
        /// </summary>
        public override byte[] Encoded { get; }

        /// <summary>
        /// Flag indicating this record includes private key material.
        /// </summary>
        public override bool HasPrivateKey { get; }

        /// <summary>
        /// Format of the encoded key.
        /// </summary>
        public override CubeNetKeyFormat Format { get; }

        /// <summary>
        /// Constructor for an RSA public or private key structure.  This constructor should not
        /// generally be used outside of the provider.
        /// </summary>
        /// <param name="keyid">Key identifier.</param>
        /// <param name="key">Either an RSA or ECDsa key object.</param>
        /// <param name="encoded">Encoded form of the RSA or SubjectKeyInfo (ECDsa) key.</param>
        /// <param name="hasprivatekey">Flag indicating whether or not the key has a private part.</param>
        /// <param name="format">Public key format.</param>
        public X4036PublicKeyInfo(string keyid, AsymmetricAlgorithm key, byte[] encoded, bool hasprivatekey, CubeNetKeyFormat format = CubeNetKeyFormat.SubjectPublicKey, X509Certificate2 cert = null)
        {
            _id = ObjectNumberFactory.GetNextID();
            _givencert = cert;
            _keycertificate = new Lazy<X509Certificate2>(ValidateKeyCertificate);
            Encoded = encoded;
            KeyIdentifier = keyid;
            HasPrivateKey = hasprivatekey;
            Format = format;

            // With cloning on, only the RSA parameters are kept and each KeyObject access builds a
            // new RSA instance. ECDsa keys, and RSA keys that cannot be exported, keep the
            // original object.
            if (EnableKeyCloning && (key is RSA r))
            {
                try
                {
                    _rsaparams = r.ExportParameters(hasprivatekey);
                }
                catch (CryptographicException e)
                {
                    Common.Log.CreateWarning()
                        .WithHeader("W5067-18: RSA key export failed: " + e.Message)
                        .WithExceptionData(e)
                        .Submit();

                    // If export fails, the original key is used as a fallback, which keeps
                    // GetKeyObject from importing empty parameters.
                    _originalkey = key;
                }
            }
            else
            {
                _originalkey = key;
                _rsaparams = default;
            }
        }

        /// <summary>
        /// <para>Returns a string representation of this object.</para>
        /// </summary>
        /// <returns>Returns a string containing the class name, instance identifier, and member identifier.</returns>
        public override string ToString()
        {
            // Format is cut to its first letter, so the formats shown here print as "S" for
            // SubjectPublicKey and "X" for X509EncodedCertificate.
            return "PublicKey(" + _id + "," + KeyIdentifier.To7String() + "," + Format.ToString().Substring(0, 1) + ")";
        }

        /// <summary>
        /// Returns the given certificate, or decodes it from the encoded value for certificate formats.
        /// </summary>
        private X509Certificate2 ValidateKeyCertificate()
        {
            var c = _givencert;

            if (c == null)
            {
                // A certificate can only be rebuilt from Encoded when the format is an X509
                // certificate; for other formats the result stays null unless a certificate was
                // passed in.
                if (Format == CubeNetKeyFormat.X509EncodedCertificate)
                {
                    c = new X509Certificate2(Encoded);
                }
            }

            return c;
        }

        /// <summary>
        /// Returns the key object based on the key-format.
        /// </summary>
        /// <returns>Key object for class.</returns>
        private AsymmetricAlgorithm GetKeyObject()
        {
            var k = _originalkey;

            // _originalkey is null only after a successful RSA export, so the parameters always
            // hold a key at this point.
            if (k == null)
            {
                var r = RSA.Create();

                r.ImportParameters(_rsaparams);

                // Each call creates a new RSA object; a disposal context, when present, takes
                // ownership of it. Without one, the caller has to dispose it, and only a warning
                // is logged.
                if (!DisposalContext.HasCurrent)
                {
                    Common.Log.CreateWarning()
                        .WithHeader("W5067-19: key object acquired without disposal context.")
                        .WithStackTrace()
                        .Submit();
                }
                else
                {
                    DisposalContext.Current.AddDisposal(r);
                }

                k = r;
            }

            return k;
        }
    }
}
