/*
 * Extends ICertificateKeyMap in two ways: it registers an access token against a contingent access
 * ticket, and it validates an X509Certificate2 for a named purpose.
 */
using BRIVOTEC.Security.Data;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Security.Abstract {
	public interface IAuthenticationProtocolHost : ICertificateKeyMap {
		AccessTokenInfo Register(IContingentAccessTicket ticket, AccessTokenInfo token, int options);
		bool Validate(X509Certificate2 cert, string purpose);
	}
}
