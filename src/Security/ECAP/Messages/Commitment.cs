/*
 * Message whose ClientEphemeralElement starts the exchange on a server in ServerInitial.
 */
using Security.Serialization;

namespace Security.ECAP.Messages
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.Commitment)]
    public class Commitment : Message
    {
    }
}
