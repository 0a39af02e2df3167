namespace Security.ECIC
{
    using System.Linq;
    using Common;
    using Security.ECIC.Elements;
    using Security.Interfaces;

    public class ECICBindingDataSerializer
    {
        public ISecurityProtocolSerializer Serializer { get; set; }

        public ECICBindingDataSerializer()
        {
            Serializer = new ECICBERSerializer();
        }
        /// <summary>
        /// encode the data structure to be signed.
        /// </summary>
        public byte[] EncodeBindingData(ImplicitCertificate entry, ConstraintSigners signers)
        {
            return Serializer.Serialize(CloneToBeSigned(entry, signers));
        }

        /// <summary>
        /// clone the entry with only the constraints signed by the signers.
        /// </summary>
        ImplicitCertificate CloneToBeSigned(ImplicitCertificate entry, ConstraintSigners signers)
        {
            // The clone carries UPN, Gamma and selected constraints only. Accept is left out, so
            // the signed bytes never include a signature, and they are the same before and after
            // Accept is set.
            var clone = new ImplicitCertificate
            {
                UPN = entry.UPN,
                Gamma = entry.Gamma,
            };

            clone.Constraints.AddRange(entry.Constraints.Where(c => IsSignedBy(c, signers)));

            return clone;
        }

        /// <summary>
        /// determine if the constraint can be signed, or is signed by the signer.
        /// </summary>
        bool IsSignedBy(Constraint c, ConstraintSigners signers)
        {
            // Kept when the constraint's Signers flags share any bit with the requested signers.
            return (c.Signers & signers) != 0;
        }
    }
}
