/*
 * Signature element; in the Challenge, the server puts S2 in its RawData.
 */
using Security.Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.ImplicitSignature)]
    class ImplicitSignature : SignatureElement
    {
    }
}
