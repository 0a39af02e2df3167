/*
 * Plain data holder for a host verification reply: token, nonce, name, verification code and file,
 * disposition, error.
 */
namespace Security.P4989
{
	public class HostVerificationResponse
	{
		public string AccessToken;
		public string ClientNonce;
		public string NameRequested;
		public string VerificationCode;
		public string VerificationFileName;
		public int Disposition;
		public string ErrorMessage;
	}
}
