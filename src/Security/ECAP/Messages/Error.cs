/*
 * Message type registered for BER serialization under the Error identifier.
 */
using Security.Serialization;

namespace Security.ECAP.Messages
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.Error)]
    public class Error : Message
    {
    }
}
