/*
 * Element carrying a password string as BER field 1, which may be null.
 */
using Security.Serialization;
using Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.CredentialElement)]
    class CredentialElement : Element
    {
        [BERSerialization(1)]
        public string Password;
    }
}
