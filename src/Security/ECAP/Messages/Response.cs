/*
 * Message that the server validates against S2 while in ServerWaitResponse.
 */
using Security.Serialization;

namespace Security.ECAP.Messages
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.Response)]
    public class Response : Message
    {
    }
}
