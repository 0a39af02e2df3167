/*
 * Element carrying a 64-bit sequence number, which the server skips when processing a Response.
 */
using Security.Serialization;
using Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.SequenceElement)]
    class SequenceElement : Element
    {
        [BERSerialization(1)]
        public long Number;
    }
}
