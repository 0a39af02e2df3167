using System.IO;

namespace Security.Interfaces
{
	/// <summary>
	/// Stream processing options
	/// </summary>
	public class StreamProtectOptions
	{
		/// <summary>
		/// (encryption only) Ommit IV while encrypting.
		/// </summary>
		public bool OmitIV;

		/// <summary>
		/// (authenticated encryption only) Omit tag while encrypting.
		/// </summary>
		public bool OmitTag;
	}
}
