namespace Security.P4363
{
    /// <summary>
    /// Describe encryption-key material in detail.
    /// </summary>
    public class ProtectionKeyMaterial
    {
        /// <summary>
        /// Encryption key-protection algorithm identifier.
        /// </summary>
        public object? AlgorithmIdentifier;

        /// <summary>
        /// Actual encryption key material.
        /// </summary>
        public byte[]? EncryptionKey;
    }
}
