/*
 * Certificate record holding a disposition, a subject and its signatures, with two string forms
 * for display and debugging.
 */
using Common;
using System.Linq;

namespace BRIVOTEC.Security.Data
{
    public class Certificate
    {
        public CertificateDisposition Disposition;

        public Subject Subject;

        public Signature[] Signatures;

        /// <summary>
        /// Create Empty Cert Set
        /// Used for deserialization.
        /// </summary>
        public Certificate()
        {
        }

        public override string ToString()
        {
            return string.Join(":",
                Subject.NetworkName,
                Subject.PublicKey,
                Disposition);
        }

        public string ToDebugString()
        {
            // Each signature shows its own key's identifier, or the subject's when the signature
            // has no key.
            return Subject?.ToString() + " $ (" + Signatures.Select(s => (s.PublicKey ?? Subject.PublicKey).KeyIdentifier).ToSeparatorList() + ")";
        }
    }
}
