/*
 * Message in which the server sends one protected element holding the sequence, methods and
 * reason.
 */
using Security.Serialization;

namespace Security.ECAP.Messages
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.Status)]
    public class Status : Message
    {
    }
}
