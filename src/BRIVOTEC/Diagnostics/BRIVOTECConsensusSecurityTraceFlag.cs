namespace BRIVOTEC.Diagnostics {
    /// <summary>
    /// CUBE Consensus security
    /// </summary>
    public class BRIVOTECConsensusSecurityTraceFlag {
        /// <summary>
        /// Initializes a BRIVOTECConsensusSecurityTraceFlag
        /// </summary>
        public BRIVOTECConsensusSecurityTraceFlag() { }
    }
}
