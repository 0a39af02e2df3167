namespace Security.OAuth
{
	/// <summary>
	/// Specific request for an access-token.
	/// </summary>
	public class TokenRequest
	{
		/// <summary>
		/// Detail the service target URI of an access-token request.
		/// </summary>
		public string URI;

		/// <summary>
		/// Detail the requestor user-name of an access-token request.
		/// </summary>
		public string UserName;

		/// <summary>
		/// Fields are set after construction; UserName and URI together key the token cache.
		/// </summary>
		public TokenRequest() { }
	}
}
