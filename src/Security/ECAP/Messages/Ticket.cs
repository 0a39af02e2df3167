/*
 * Final server message, which holds a protected TicketPayloadElement only when a payload is set.
 */
using Security.Serialization;

namespace Security.ECAP.Messages
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.Ticket)]
    public class Ticket : Message
    {
    }
}
