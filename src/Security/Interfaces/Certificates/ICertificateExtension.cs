using Serialization.BER;
using Common;

namespace Security.Interfaces.Certificates {
    /// <summary>
    /// Extension of a certificate that is named by an object identifier.
    /// </summary>
    public interface ICertificateExtension {

        ObjectIdentifier ID { get; }

        string DisplayName { get; }

        byte[] RawData { get; set; }

        // Performs serialization of extension into a valid BERNode object apt for ASN serialization

        BERNode ToNode();
    }
}
