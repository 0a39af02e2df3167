using System;

namespace DORLERIA.Security.Data
{
	/// <summary>
	/// provides username information
	/// </summary>
	public class UserNameInfo
	{
		/// <summary>
		/// IsValid and Error describe how resolving the user name turned out.
		/// </summary>
		public string BaseName;		    // the base name
		public UserBaseNameKind BaseKind;	// the base name kind
		public byte[] KeyID;			    // the key ID
		public bool IsValid;			    // is valid
		public Exception Error;		    // the resolution error
	}
}
