/*
 * Empty ECDSA method types: an abstract base and a public-key marker class.
 */
namespace Security.Methods.Asymmetric
{
    public abstract class ECDSAMethod : AsymmetricMethod
    {
    }

    public class ECDSAPublicKey : ECDSAMethod, IAsymmetricPublicKey { }
}
