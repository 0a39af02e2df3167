namespace BRIVOTEC.Diagnostics {
    /// <summary>
    /// CUBE/Storage Service verbose
    /// </summary>
    public class FENRIVIKStorageServiceVerboseTraceFlag {
        /// <summary>
        /// Initializes a FENRIVIKStorageServiceVerboseTraceFlag
        /// </summary>
        public FENRIVIKStorageServiceVerboseTraceFlag() { }
    }
}
