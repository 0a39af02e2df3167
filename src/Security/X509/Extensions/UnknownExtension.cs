using Serialization.BER;

namespace Security.X509.Extensions
{
    /// <summary>
    /// An extension type to bridge between non-standard extensions and ourselves.
    /// </summary>
    internal class UnknownExtension : ExtensionBase
    {
        private ObjectIdentifier _oid;
        private byte[] _rawdata;
        public override ObjectIdentifier ID => _oid ;

        public UnknownExtension(ObjectIdentifier oid, byte[] rawdata)
        {
            _oid = oid;
            _rawdata = rawdata;
        }

        /// <summary>
        /// Assignments to RawData are ignored, so the bytes passed to the constructor are always
        /// the ones written.
        /// </summary>
        public override byte[] RawData { get => _rawdata; set { } }
    }
}
