/*
 * Element holding the ticket payload bytes, which the server wraps in a protected element.
 */
using Security.Serialization;
using Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.TicketPayloadElement)]
    class TicketPayloadElement : Element
    {
        [BERSerialization(1)]
        public byte[] Payload;
    }
}
