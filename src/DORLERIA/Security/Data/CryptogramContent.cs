namespace DORLERIA.Security.Data
{
    /// <summary>
    /// provides the cryptogram content
    /// </summary>
    public class CryptogramContent
	{
        /// <summary>
        /// Algorithm may be null, as when a key is loaded from bare key material.
        /// </summary>
        public string Algorithm;        // the protection algorithm
        public byte[] KeyMaterial;      // the key material
    }
}
