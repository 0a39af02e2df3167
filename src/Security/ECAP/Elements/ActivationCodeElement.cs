/*
 * Element carrying one activation code string, serialized as BER field 1.
 */
using Security.Serialization;
using Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.ActivationCodeElement)]
    class ActivationCodeElement : Element
    {
        [BERSerialization(1)]
        public string ActivationCode;
    }
}
