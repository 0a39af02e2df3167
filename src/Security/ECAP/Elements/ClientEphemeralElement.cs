/*
 * Public-key element with the client's ephemeral key, which the server loads as R1.
 */
using Security.Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.ClientEphemeralElement)]
    class ClientEphemeralElement : PublicKeyElement
    {
    }
}
