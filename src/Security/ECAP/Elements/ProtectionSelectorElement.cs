/*
 * Element naming a protection selector by number; only identifier 1 has an effect in
 * ECAProtocol03Protection.
 */
using Security.Serialization;
using Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.ProtectionSelector)]
    public class ProtectionSelectorElement : Element
    {
        [BERSerialization(1)]
        public long Identifier;
    }
}
