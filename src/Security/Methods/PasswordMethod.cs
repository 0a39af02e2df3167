/*
 * Member-less credential method tagged with its BER serialization identifier.
 */
using Security.Serialization;

namespace Security.Methods
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.PasswordMethod)]
    public class PasswordMethod : CredentialMethod
    {
    }
}
