/*
 * Sealed, member-less public and private key types under AsymmetricMethod.
 */
using Security.Serialization;

namespace Security.Methods.Asymmetric
{
    public sealed class GenericPublicKey : AsymmetricMethod, IAsymmetricPublicKey { }
    public sealed class GenericPrivateKey : AsymmetricMethod, IAsymmetricPrivateKey { }
}
