/*
 * Exposes what signing needs: the raw content bytes, the signature method and the public key info.
 */
using Security.Methods;
using Security.X500;
using Security.X509;

namespace Security.Interfaces.Certificates {
    public interface ICanBeSigned {
        byte[] Content { get; }

        SignatureMethod SignatureAlgorithm { get;  }

        PublicKeyInfo KeyInfo { get; }
    }
}
