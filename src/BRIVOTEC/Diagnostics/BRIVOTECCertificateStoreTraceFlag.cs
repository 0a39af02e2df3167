namespace BRIVOTEC.Diagnostics {
    /// <summary>
    /// CUBE Certificate Store
    /// </summary>
    public class BRIVOTECCertificateStoreTraceFlag {
        /// <summary>
        /// Initializes a new instance of the BRIVOTECCertificateStoreTraceFlag class.
        /// </summary>
        public BRIVOTECCertificateStoreTraceFlag() { }
    }
}
