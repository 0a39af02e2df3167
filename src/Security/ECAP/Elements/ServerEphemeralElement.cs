/*
 * Public-key element that carries R2's raw data in the server's Challenge.
 */
using Security.Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.ServerEphemeralElement)]
    class ServerEphemeralElement : PublicKeyElement
    {
    }
}
