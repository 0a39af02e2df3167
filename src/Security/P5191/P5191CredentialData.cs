using System;
using Security.P5191.Data;

namespace Security.P5191
{
	/// <summary>
	/// Plain data holder; nothing here checks that the fields are filled.
	/// </summary>
	public class P5191CredentialData
	{
		/// <summary>
		/// Unique unambigous name to identify this particular
		/// data blob as belonging to HCD. This is NOT a version 
		/// number. HCD key information is not versioned.
		/// </summary>
		public P5191CredentialFormat Format;
		/// <summary>
		/// Encoded PKI certificate, public key, RSA key, etc.
		/// </summary>
		public Byte[] EncodedCredential;

		public P5191CredentialAttributes? Attributes;
	}   // class P5191CredentialData
}   // namespace Security.P5191
