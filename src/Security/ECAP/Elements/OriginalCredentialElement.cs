/*
 * Element carrying an encoded credential, which the server stores in OriginalCredential when it
 * receives a Response.
 */
using Security.Serialization;
using Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.OriginalCredential)]
    class OriginalCredentialElement : Element
    {
        [BERSerialization(1)]
        public byte[] EncodedCredential;
    }
}
