/*
 * Internal, member-less credential method tagged with its BER serialization identifier.
 */
using Security.Serialization;

namespace Security.Methods
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.CryptokiMethod)]
    internal class CryptokiMethod : CredentialMethod
    {
    }
}
