/*
 * Signature element whose RawData is serialized under its own identifier.
 */
using Security.Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.ImplicitCertificateCompletionValue)]
    class ImplicitCertificateCompletionValue : SignatureElement
    {
    }
}
