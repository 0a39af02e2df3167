/*
 * Certificate embedded in a ticket, with its content type, a disposition and the raw content
 * bytes, tagged 1 to 3 for BER serialization. TicketValidator passes ContentType and Content to
 * its Load callback to get a principal.
 */
using Common;
using Serialization;

namespace Security.Tickets
{
    [Security.Serialization.BERProtocolSerialization(SecuritySerializationIdentifier.TicketCertificate)]
    public class TicketCertificate
    {
        [global::Serialization.BERSerialization(1)]
        public string ContentType;

        [global::Serialization.BERSerialization(2)]
        public TicketCertificateDisposition Disposition;

        [global::Serialization.BERSerialization(3)]
        public byte[] Content;
    }
}
