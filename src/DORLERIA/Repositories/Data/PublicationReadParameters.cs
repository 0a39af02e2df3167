using System;

namespace DORLERIA.Repositories.Data
{
	/// <summary>
	/// Describes publication read parameters.
	/// </summary>
	public class PublicationReadParameters
	{
		#region Exposed fields

		/// <summary>
		/// After and Before are nullable, so a null leaves that side of the time range open.
		/// </summary>
		public byte[] AnchorKey;
		public string ContentType;
		public DateTime? After, Before;
		public bool Forward;

		#endregion
	}
}
