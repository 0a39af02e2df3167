/*
 * Element carrying one class identifier string, serialized as BER field 1.
 */
using Security.Serialization;
using Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.RequestedClassElement)]
    public class RequestedClassElement : Element
    {
        [BERSerialization(1)]
        public string ClassIdentifier;
    }
}
