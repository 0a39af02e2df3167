/*
 * Message that the server answers with a Status, in ServerWaitResponse or ServerWaitRequest.
 */
using Security.Serialization;

namespace Security.ECAP.Messages
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.Request)]
    public class Request : Message
    {
    }
}
