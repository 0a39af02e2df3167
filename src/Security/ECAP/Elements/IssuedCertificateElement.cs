/*
 * Element carrying an encoded issued certificate as BER field 1. It has the same two constructors
 * as CertificateElement, and the buffer reference is stored without copying.
 */
using Security.Serialization;
using Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.IssuedCertificate)]
    class IssuedCertificateElement : Element
    {
        [BERSerialization(1)]
        public byte[] EncodedCertificate;

        public IssuedCertificateElement()
        {
        }

        public IssuedCertificateElement(byte[] buffer)
        {
            EncodedCertificate = buffer;
        }
    }
}
