/*
 * Member-less symmetric protection method tagged with its BER serialization identifier.
 */
using Security.Serialization;

namespace Security.Methods.Symmetric
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.AesGcmProtectionMethod)]
    public class AesGcmProtectionMethod : SymmetricProtectionMethod
    {
    }
}
