/*
 * Message the server returns after a Commitment, carrying R2 and the signature S2.
 */
using Security.Serialization;

namespace Security.ECAP.Messages
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.Challenge)]
    public class Challenge : Message
    {
    }
}
