/*
 * Defines security reason types that carry no data of their own. Every reason here except
 * UnspecifiedReason has a BER protocol serialization attribute, which ties it to its own
 * serialization identifier.
 */
using Security.Serialization;

namespace Security.Reason
{
    /// <summary>
    /// Unlike the other reasons, it has no serialization attribute.
    /// </summary>
    public class UnspecifiedReason : SecurityReason
    {
        public UnspecifiedReason()
        {
            
        }
    }

    [BERProtocolSerialization(SecuritySerializationIdentifier.InvalidSubscriberNameReason)]
    public class InvalidSubscriberNameReason : SecurityReason
    {
        public InvalidSubscriberNameReason()
        {
           
        }

    }

    [BERProtocolSerialization(SecuritySerializationIdentifier.ActivationCodeRequiredReason)]
    public class ActivationCodeRequiredReason : SecurityReason
    {
        public ActivationCodeRequiredReason()
        {
           
        }


    }

    [BERProtocolSerialization(SecuritySerializationIdentifier.CertificateIssueReason)]
    public class CertificateIssueReason : SecurityReason
    {
        public CertificateIssueReason()
        {
           
        }
    }

    [BERProtocolSerialization(SecuritySerializationIdentifier.InvalidCredentialReason)]
    public class InvalidCredentialReason : SecurityReason
    {
        public InvalidCredentialReason()
        {
            
        }
    }

}
