using System;
using Security.Context;

namespace DORLERIA.Security.Data
{
	/// <summary>
	/// provides certificate lookup result
	/// </summary>
	public class CertificateLookupResult
	{
		/// <summary>
		/// Holds either the found context and entry or the error from the lookup.
		/// </summary>
		public ISecurityContext Security;        // the security context
		public Exception Error;                  // the lookup error
		public object ManifestEntry;             // the manifest entry
	}
}
