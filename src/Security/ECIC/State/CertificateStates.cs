namespace Security.ECIC.State
{
    /// <summary>
    /// a chain entry may be added in this state.
    /// </summary>
    public interface CanAddChainEntry
    {
    }

    /// <summary>
    /// a certificate may be issued in this state.
    /// </summary>
    public interface CanIssueCertificate
    {
    }

    /// <summary>
    /// the certificate may be accepted in this state.
    /// </summary>
    public interface CanAcceptCertificate
    {
    }

    /// <summary>
    /// the chain keys are validated and the public key is available.
    /// </summary>
    public interface PublicKeyAvailable
    {
    }

    /// <summary>
    /// new certificate, nothing loaded or added yet.
    /// </summary>
    public class CertificateInitial : CertificateState, CanAddChainEntry, CanIssueCertificate
    {
    }

    public class CertificateLoading : CertificateState
    {
    }

    /// <summary>
    /// the chain was loaded, not yet validated.
    /// </summary>
    public class CertificateLoaded : CertificateState
    {
    }

    /// <summary>
    /// a certificate that is ready for use.
    /// </summary>
    public abstract class CertificateReady : CertificateState
    {
    }

    /// <summary>
    /// the chain, including its final accept signature, was validated.
    /// </summary>
    public class CertificateValidated : CertificateReady, PublicKeyAvailable
    {
    }

    /// <summary>
    /// the chain has no final accept signature yet; entries may be added, and the
    /// certificate accepted or issued.
    /// </summary>
    public class CertificateAcceptPending : CertificateState, CanAddChainEntry, CanAcceptCertificate, CanIssueCertificate
    {
    }

    /// <summary>
    /// the accept signature was added; the certificate is validated next.
    /// </summary>
    public class CertificateAccepted : CertificateState
    {
    }

    public class CertificateAcceptSignatureInvalid : CertificateState
    {
    }

    /// <summary>
    /// an entry is being issued; it is added next.
    /// </summary>
    public class CertificateIssueing : CertificateState, CanAddChainEntry
    {
    }

    public class CertificateIssued : CertificateState
    {
    }

    /// <summary>
    /// the issued entry was received from the issuer and may be accepted.
    /// </summary>
    public class CertificateReceived : CertificateState, CanAcceptCertificate
    {
    }
}
