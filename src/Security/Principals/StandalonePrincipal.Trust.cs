using System;
using Security.Interfaces;
using Security.Interfaces.Certificates;

namespace Security.Principals
{
	internal partial class StandalonePrincipal
	{
		/// <summary>
		/// Validates the certificate against this principal's store and returns it; a failing
		/// check throws.
		/// </summary>
		public ICertificate ValidateCertificate(ICertificate c)
		{
			if (c == null) { throw new ArgumentNullException(nameof(c)); }
			c.Validate(this);
			return c;
		}
		//---------------------------------------------------------------------------

		public void RevokeNameTrust(Key rootkey) { _nameroots.Remove(rootkey.ID); }
		//---------------------------------------------------------------------------
	}   // class StandalonePrincipal
}   // namespace Security.Principals
