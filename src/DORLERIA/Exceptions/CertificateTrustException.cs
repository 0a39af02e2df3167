using System;

namespace DORLERIA.Exceptions
{
	/// <summary>
	/// The exception <c>CertificateTrustException</c> indicates a structural trust issue in the
	/// certificate or issuer chain of the credential;
	/// no certificate could be considered for consistency and general trust.
	/// </summary>
	public class CertificateTrustException : Exception
	{
		public CertificateTrustException() : base() { }

		/// <summary>
		/// Inner defaults to null, so a message alone is enough.
		/// </summary>
		public CertificateTrustException(string message, Exception inner = null) : base(message, inner) { }

	}
}
