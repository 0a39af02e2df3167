using System;

namespace Security.P5191
{
	/// <summary>
	/// Optional descriptive data; any field may be left unset.
	/// </summary>
	public class P5191CredentialAttributes
	{
		/// <summary>
		/// Name of network where this identity is recognized.
		/// For example: for PKI-issued certificate name might be
		/// a domain name.
		/// </summary>
		public String? NetworkName;
		/// <summary>
		/// Timestamp useful for naming conflict resolution.
		/// </summary>
		public DateTime Timestamp;
		/// <summary>
		/// Verification data/information - usually expressing
		/// identity verification.
		/// </summary>
		public Byte[]? Verifier;
	}   // class P5191CredentialAttributes
}   // namespace Security.P5191
