/*
 * Message type registered for BER serialization under the Publish identifier.
 */
using Security.Serialization;

namespace Security.ECAP.Messages
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.Publish)]
    public class Publish : Message
    {
    }
}
