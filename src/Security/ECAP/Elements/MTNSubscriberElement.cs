/*
 * Subscriber element that carries a Name under its own serialization identifier.
 */
using Security.Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.MTNSubscriberElement)]
    class MTNSubscriberElement : SubscriberElement
    {
    }
}
