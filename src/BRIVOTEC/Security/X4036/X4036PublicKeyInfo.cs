using BRIVOTEC.Security.Abstract;
using Common;
using System.Security.Cryptography;

namespace BRIVOTEC.Security.X4036
{
    public class X4036PublicKeyInfo
        : CUBEPublicKeyInfo
    {
        /// <summary>
        /// When set, RSA keys are kept as exported parameters and rebuilt on demand instead of
        /// holding the original object; it only affects instances created afterwards.
        /// </summary>
        public static bool EnableKeyCloning;

        readonly RSAParameters _rsaparams;

        readonly AsymmetricAlgorithm _originalkey;

        readonly int _id;

        public override string KeyIdentifier { get; }
        public override AsymmetricAlgorithm KeyObject => GetKeyObject();
        public override byte[] Encoded { get; }
        public override bool HasPrivateKey { get; }

        public override string ToString() => "PublicKey(" + _id + "," + KeyIdentifier.To7String() + ")";

        public X4036PublicKeyInfo(string keyid, AsymmetricAlgorithm key, byte[] encoded, bool hasprivatekey)
        {
            _id = ObjectNumberFactory.GetNextID();
            Encoded = encoded;
            KeyIdentifier = keyid;
            HasPrivateKey = hasprivatekey;
            if (EnableKeyCloning)
            {
                if (key is RSA rsa)
                {
                    try
                    {
                        // Private parameters are exported only when the key claims a private part.
                        _rsaparams = rsa.ExportParameters(hasprivatekey);
                    }
                    catch (CryptographicException e)
                    {
                        Log.CreateWarning()
                            .WithHeader("W5067-18: RSA key export failed: " + e.Message)
                            .WithExceptionData(e)
                            .Submit();
                        // If export fails, the original key is kept, so GetKeyObject returns it
                        // instead of rebuilding from empty parameters.
                        _originalkey = key;
                    }
                    // A successful export leaves _originalkey null, which makes GetKeyObject
                    // create a fresh RSA object on each call.
                    return;
                }
            }
            // Non-RSA keys, and all keys when cloning is off, are returned as given.
            _originalkey = key;
            _rsaparams = default;
        }

        /// <summary>
        /// Returns a key object equivalent to the key information presented in this instance.
        /// In .NET core previously hollow instances of RSA objects show apparent memory leaks.
        /// To work around this, an RSA Parameters field is kept that can be used to create an RSA object when needed.
        /// Currently, an RSA object created from the RSA parameters is returned to care for that.
        /// That means that if the key property is verified explicitly, it will show different object each time its obtained;
        /// but the parameters allow for validation of the actual key.
        /// </summary>
        AsymmetricAlgorithm GetKeyObject()
        {
            if (_originalkey == null)
            {
                var rsa = RSA.Create();
                rsa.ImportParameters(_rsaparams);
                // Each rebuilt RSA object is handed to the current disposal context; without one
                // the caller owns it and a warning is logged.
                if (DisposalContext.HasCurrent)
                {
                    DisposalContext.Current.AddDisposal(rsa);
                }
                else
                {
                    Log.CreateWarning()
                        .WithHeader("W5067-19: key object acquired without disposal context.")
                        .WithStackTrace()
                        .Submit();
                }
                return rsa;
            }
            return _originalkey;
        }
    }
}
