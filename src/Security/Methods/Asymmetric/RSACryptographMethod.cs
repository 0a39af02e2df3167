/*
 * Empty RSA method base, with a public-key marker class.
 */
using Serialization.BER;

namespace Security.Methods.Asymmetric
{
    public abstract class RSAMethod : AsymmetricMethod
    {
    }

    public class RSAPublicKey : RSAMethod, IAsymmetricPublicKey { }
}
