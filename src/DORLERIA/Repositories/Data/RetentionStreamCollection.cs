using System.Collections.Generic;

namespace DORLERIA.Repositories.Data
{
	/// <summary>
	/// Describes the collection of all streams associated with a given root stream.
	/// May be cached on a local hub and received from the network on demand when the
	/// server does not have it.
	/// </summary>
	public class RetentionStreamCollection
	{
		#region Exposed fields

		/// <summary>
		/// The list may be null when nothing has been received for the root stream.
		/// </summary>
		public List<RetentionStreamInfo> StreamInfos;

		#endregion
	}
}
