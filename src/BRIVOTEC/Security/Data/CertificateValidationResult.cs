namespace BRIVOTEC.Security.Data
{
    /// <summary>
    /// Describes the outcome of certificate validation
    /// </summary>
    public enum CertificateValidationResult
    {
        /// <summary>
        /// Initial value
        /// </summary>
        Unvalidated = 0,
        /// <summary>
        /// A subject has been declared
        /// </summary>
        Validated = 1,
        /// <summary>
        /// Not of CubeNet certificate type
        /// </summary>
        CertificateInvalid = 900,
        /// <summary>
        /// Public key not set
        /// </summary>
        PublicKeyMissing = 901,
        /// <summary>
        /// Subject identity not set
        /// </summary>
        SubjectMissing = 902,
        /// <summary>
        /// Network name declaration is missing
        /// </summary>
        NetworkNameMissing = 903,
        /// <summary>
        /// At least one signature is required
        /// </summary>
        NoSignatures = 904,
        /// <summary>
        /// The validation process has not been completed
        /// </summary>
        ValidationPending = 905,
        /// <summary>
        /// A signature declaration is not valid
        /// </summary>
        InvalidSignature = 906
    }
}
