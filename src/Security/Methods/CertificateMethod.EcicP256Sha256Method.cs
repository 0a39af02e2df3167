/*
 * Member-less ECIC certificate method, tagged with its BER serialization identifier.
 */
using Security.Serialization;

namespace Security.Methods
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.EcicP256Sha256CertificateMethod)]
    public class EcicP256Sha256CertificateMethod : ECICertificateMethod { }
}
