/*
 * Empty elliptic-curve method types: a P-256 branch with private and public key markers, and
 * compressed and uncompressed public key classes that implement no key interface.
 */
using Common;
using Security.Exceptions;
using Security.Foundation;

namespace Security.Methods.Asymmetric
{
    public abstract class EllipticCurveMethod : AsymmetricMethod
    {
    }

    public abstract class P256Method : EllipticCurveMethod
    {
    }

    public class P256PrivateKey : P256Method, IAsymmetricPrivateKey { }
    public class P256PublicKey : P256Method, IAsymmetricPublicKey { }

    public class CompressedECPublicKey : EllipticCurveMethod
    {
    }

    public class UncompressedECPublicKey : EllipticCurveMethod
    {
    }
}
