using Security.Interfaces.Certificates;
using Serialization.BER;

namespace Security.X509.Extensions
{
    /// <summary>
    /// The base class for certificate extensions.
    /// </summary>
    public abstract class ExtensionBase : ICertificateExtension
    {
        /// <summary>
        /// The semantic object identifier for the extension.
        /// </summary>
        public abstract ObjectIdentifier ID { get; }

        /// <summary>
        /// If true the extension must be processed by the verifyier.
        /// </summary>
        public virtual bool Critical { get; set; }

        /// <summary>
        /// Optionally identifies a friendly display name for the extension.
        /// </summary>
        public virtual string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the raw data stored in the extension record.
        /// </summary>
        public abstract byte[] RawData { get; set; }

        /// <summary>
        /// Constructs a BERNode for the extension.
        /// </summary>
        /// <returns></returns>
        public BERNode ToNode()
        {
            var node = BERNode.CreateSequence();
            node.Nodes.Add(BERNode.CreateObjectIdentifier(ID));
            // Critical is left out when false, since DER drops default values and FALSE is the
            // default here.
            if (Critical)
                node.Nodes.Add(BERNode.CreateBoolean(true));
            node.Nodes.Add(BERNode.CreateOctetString(RawData));
            return node;
        }
    }
}
