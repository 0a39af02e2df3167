namespace BRIVOTEC.Security
{
    /// <summary>
    /// parameters applied when encrypting or decrypting content.
    /// </summary>
    public class SecurityEncryptParameters
    {
    }
}
