using System.Collections.Generic;

namespace DORLERIA.Security.Data
{
	/// <summary>
	/// provides cryptogram locator
	/// </summary>
	public class CryptogramSource
	{
		/// <summary>
		/// Identifies the cryptogram, with candidate locations to read it from.
		/// </summary>
		public byte[] ContentKey;	          // content key
		public List<string> Locations;       // list of locations
	}
}
