/*
 * Element carrying an encoded certificate as BER field 1. The parameterless constructor leaves it
 * null, and the other constructor stores the buffer reference without copying it.
 */
using Security.Serialization;
using Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.Certificate)]
    class CertificateElement : Element
    {
        [BERSerialization(1)]
        public byte[] EncodedCertificate;

        public CertificateElement()
        {
        }

        public CertificateElement(byte[] buffer)
        {
            EncodedCertificate = buffer;
        }
    }
}
