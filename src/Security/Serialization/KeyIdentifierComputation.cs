using Serialization.BER;
using Common;
using Security;
using Security.Foundation;

namespace Security.Serialization
{
    /// <summary>
    /// Provides implementation of the Key Identifier Computation
    /// </summary>
    internal static class KeyIdentifierComputation
    {
        /// <summary>
        /// Compute the Key Identifier as the SHA-1 of the encoded public key.
        /// </summary>
        public static byte[] ComputeKeyIdentifier(this ECPoint point)
        {
            // Hashing the whole SubjectPublicKeyInfo, not the bare point, makes the identifier
            // depend on the curve OID too.
            return Rfc5480Encoding.EncodePublicKey(point.Curve.Domain.OID, point.Compress(false)).ToSHA1();
        }
    }
}
