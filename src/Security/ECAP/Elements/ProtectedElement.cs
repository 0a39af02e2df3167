/*
 * Element holding enciphered content as BER field 2 and a method name as field 1; the method name
 * defaults to a fixed value.
 */
using Security.Serialization;
using Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.Protected)]
    class ProtectedElement : Element
    {
        [BERSerialization(2)]
        public byte[] EncipheredContent;

        [BERSerialization(1)]
        public string Method = "UBU";
    }
}
