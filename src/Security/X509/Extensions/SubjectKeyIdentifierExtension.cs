/*
 * Reads and writes the subject key identifier extension, whose value is a single OCTET STRING
 * holding the key ID.
 */
using Serialization.BER;
using System;
using Security.Interfaces.Certificates;
using Security.X500;

namespace Security.X509.Extensions
{
    /// <summary>
    /// A class for managing key identifier extensions.
    /// </summary>
    public class SubjectKeyIdentifierExtension : EncodedExtension
    {
        public override ObjectIdentifier ID => ObjectIdentifiers.SubjectKeyIdentifierExtension;
        public byte[] KeyId { get; set; }

        /// <summary>
        /// From subject key identifier BERNode.
        /// </summary>
        protected override void ReadNode()
        {
            // A node with any other tag throws ArgumentException, leaving KeyId unchanged.
            if (Node.Tag != UniversalTags.OCTET_STRING)
            {
                throw new ArgumentException("expected OCTET STRING for subject key identifier.");
            }
            KeyId = Node.Value;
        }

        protected override void WriteNode()
        {
            // KeyId is written as it stands, so it must be set before the node is written.
            Node = BERNode.CreateOctetString(KeyId);
        }
    }
}
