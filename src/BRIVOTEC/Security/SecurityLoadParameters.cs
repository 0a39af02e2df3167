namespace BRIVOTEC.Security
{
    /// <summary>
    /// parameters applied when loading keys and certificates.
    /// </summary>
    public class SecurityLoadParameters
    {
        /// <summary>
        /// Passed as-is to the certificate import. This is the password of the file being loaded.
        /// </summary>
        public string Password;
    }
}
