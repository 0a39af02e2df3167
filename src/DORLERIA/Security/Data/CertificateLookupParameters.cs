using Security.Context;

namespace DORLERIA.Security.Data
{
	/// <summary>
	/// provides certificate lookup parameters
	/// </summary>
	public class CertificateLookupParameters
	{
		/// <summary>
		/// Plain field holder; both fields may be null.
		/// </summary>
		public IRepositoryLocator Affected;      // the affected repository
		public ISecurityContext Security;        // the security context
	}
}
