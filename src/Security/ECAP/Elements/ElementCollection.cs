/*
 * Sealed element that nests a list of further objects as BER field 1; the list starts empty.
 */
using Security.Serialization;
using Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.Collection)]
    public sealed class ElementCollection : Element
    {
        [BERSerialization(1)]
        public List<object> Elements = new List<object>();
    }
}
