namespace DORLERIA.Security.Data
{
    /// <summary>
    /// Plain holder of pkcs#12 bytes and their password.
    /// </summary>
    public class SecurityImportParameters
    {
        public byte[] Content;        // the pkcs#12 content
        public string Password;          // the import password
    }
}
