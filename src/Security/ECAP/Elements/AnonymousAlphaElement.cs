/*
 * Public-key element with RawData from BinaryElement, serialized under its own identifier.
 */
using Security.Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.AnonymousAlphaElement)]
    class AnonymousAlphaElement : PublicKeyElement
    {
    }
}
