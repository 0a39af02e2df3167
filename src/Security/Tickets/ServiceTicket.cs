/*
 * Service ticket with a unique value, a realm, the authenticated names, optional certificates and
 * the signatures, tagged 1 to 5 for BER. GetToBeSigned covers only the unique value, the realm and
 * the names. Certificates and signatures can therefore be added after signing without changing the
 * signed bytes.
 */
using Common;

namespace Security.Tickets
{
    [Serialization.BERProtocolSerialization(SecuritySerializationIdentifier.ServiceTicket)]
    public class ServiceTicket : Interfaces.ITicket
    {
        [global::Serialization.BERSerialization(1)]
        public byte[] Unique
        {
            get;
            set;
        }

        [global::Serialization.BERSerialization(2)]
        public string Realm
        {
            get;
            set;
        }

        [global::Serialization.BERSerialization(3)]
        public AuthenticatedName[] AuthenticatedNames
        {
            get;
            set;
        }

        [global::Serialization.BERSerialization(4)]
        public TicketCertificate[] Certificates
        {
            get;
            set;
        }

        [global::Serialization.BERSerialization(5)]
        public TicketSignature[] Signatures
        {
            get;
            set;
        }

        public override string ToString()
        {
            // Identifies the ticket by a short digest form of its unique bytes.
            return GetType().Name + "(" + DigestFormatter.To7String(Unique) + ")";
        }
    }
}
