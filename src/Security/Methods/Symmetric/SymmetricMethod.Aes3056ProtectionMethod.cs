/*
 * Member-less symmetric protection method tagged with its BER serialization identifier.
 */
using Security.Serialization;

namespace Security.Methods.Symmetric
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.Aes3056ProtectionMethod)]
    public class Aes3056ProtectionMethod : SymmetricProtectionMethod
    {
    }
}
