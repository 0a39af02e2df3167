namespace DORLERIA.Security.Data
{
	/// <summary>
	/// security provider info
	/// </summary>
	public class SecurityKeyProviderInfo
	{
		/// <summary>
		/// provider implementation name
		/// </summary>
		public string Implementation;

		/// <summary>
		/// key size
		/// </summary>
		public int KeySize;

		/// <summary>
		/// key-exchange string
		/// </summary>
		public string KeyExchange;

		/// <summary>
		/// flag indicating the security context had a private key
		/// </summary>
		public bool HasPrivateKey;
	}
}
