using Security.X500;
using Serialization.BER;
using System.Collections.Generic;
using System.Linq;

namespace Security.X509.Extensions
{
    /// <summary>
    /// A class for storing alternative general names for a certificate.
    /// </summary>
    internal class SubjectAlternativeNameExtension : EncodedExtension
    {
        public readonly List<GeneralName> Names = new();

        /// <summary>
        /// The extension id for the SAN extension.
        /// </summary>
        public override ObjectIdentifier ID => ObjectIdentifiers.SubjectAlternativeNameExtension;

        /// <summary>
        /// Serializes the alternate names.
        /// </summary>
        protected override void WriteNode()
        {
            // Each name becomes one child of the sequence, and the names keep their list order.
            Node = BERNode.CreateSequence();
            Node.Nodes.AddRange(Names.Select(e => e.ToNode()));
        }
    }
}
