using Serialization;

namespace Security.ECIC.Elements
{
    using System.Collections.Generic;
    using Security.Methods;
    using Security.Methods.Signature;
    using Security.Serialization;

    [BERProtocolSerialization(SecuritySerializationIdentifier.CertificateBody)]
    public class CertificateBody
    {
        /// <summary>
        /// GetBody always sets this to EcicP256Sha256CertificateMethod.
        /// </summary>
        [BERSerialization(1)]
        public CertificateMethod? Method;

        /// <summary>
        /// Root first, leaf last.
        /// </summary>
        [BERSerialization(2)]
        public List<ImplicitCertificate> Chain = new List<ImplicitCertificate>();
    }


    /// <summary>
    /// One chain link. UPN, Gamma and the selected constraints form the binding data that is
    /// signed; Accept holds the acceptor's signature and is never part of that data. Tag numbers
    /// are part of the encoding, so renumbering changes the bytes that existing signatures cover.
    /// </summary>
    [BERProtocolSerialization(SecuritySerializationIdentifier.ImplicitCertificate)]
    public class ImplicitCertificate
    {
        /// <summary>
        /// UPN: this is a key-hash-bind identity, the value here MUST exist
        /// as part of the chain.
        /// </summary>
        [BERSerialization(1)]
        public string? UPN;

        /// <summary>
        /// gamma: public key, to identify the given UPN; key is a back-bind
        /// identity, this value may be random, enabling multiples of each
        /// 
        /// </summary>
        [BERSerialization(2)]
        public byte[]? Gamma;

        /// <summary>
        /// Accept: similar to a cross-sign, but allows a parent key to
        /// not be just a root.  it's possible to advance the chain and endorse
        /// a parent authority with a a subordinate certificate entry.
        /// 
        /// </summary>
        [BERSerialization(16)]
        public byte[]? Accept;

        /// <summary>
        /// A LegacyFormatConstraint here must be the only entry, and it switches the binding data
        /// to the fixed UPN and Gamma form.
        /// </summary>
        [BERSerialization(3)]
        public List<Constraint> Constraints = new List<Constraint>();
    }


    /// <summary>
    /// Signers chooses which binding data, Issuer or Acceptor, includes this constraint, by flag
    /// overlap. The default is ConstraintSigners.Both.
    /// </summary>
    public abstract class Constraint
    {
        /// <summary>
        /// Serialized with the constraint, so the flags themselves are inside the signed bytes.
        /// </summary>
        [BERSerialization(1)]
        public ConstraintSigners Signers = ConstraintSigners.Both;

        /// <summary>
        /// Validation warnings print this, so subclasses append their own fields.
        /// </summary>
        public override string? ToString()
        {
            return GetType().Name;
        }
    }



    /// <summary>
    /// specifies the constraint class vs. trust leaf.
    /// </summary>
    [BERProtocolSerialization(SecuritySerializationIdentifier.ClassConstraint)]
    public class ClassConstraint : Constraint
    {
        /// <summary>
        /// Validation passes only "device" and "primary"; GetCertificateClass also requires a
        /// matching ECICertificateClass name.
        /// </summary>
        [BERSerialization(2)]
        public string? ClassIdentifier;

        /// <summary>
        /// show the class.
        /// </summary>
        public override string? ToString()
        {
            return base.ToString() + "(" + ClassIdentifier + ")";
        }
    }


    /// <summary>
    /// specifies a URI, and extneral constraint for the target.
    /// </summary>
    [BERProtocolSerialization(SecuritySerializationIdentifier.ExternalConstraint)]
    public class ExternalConstraint : Constraint
    {
        [BERSerialization(2)]
        public string? KindURI;

        [BERSerialization(3)]
        public byte[]? Content;
    }


    /// <summary>
    /// this constraint is needed because the implicit certificate size
    /// for 256 bit key size is 32 bytes + chain, etc., the legacy certificate
    /// size is either 24 bit or 32 bit -- depending on the existing platform.
    /// 
    /// this type is inserted with the legacy format; if present, format
    /// calculations [24-bit or 32-bit] will be updated to use this, otherwise
    /// the similar nature of the implicit certificate will mean the binding
    /// data format is the same.
    /// </summary>
    [BERProtocolSerialization(SecuritySerializationIdentifier.LegacyFormatConstraint)]
    internal class LegacyFormatConstraint : Constraint
    {
        /// <summary>
        /// not used anywhere except the parser; because it is
        /// not necessary to read a legacy certificate.   the reader could
        /// just read the binding data since there is no signature or other data
        /// in it.
        /// </summary>
        [BERSerialization(2)]
        public long Version;
    }

    
    [BERProtocolSerialization(SecuritySerializationIdentifier.NoticeConstraint)]
    internal class NoticeConstraint : Constraint
    {
        [BERSerialization(2)]
        public string? Text;
    }
}
